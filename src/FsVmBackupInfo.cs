/*
 * Backup point metadata plus the task request and response records. FsVmBackupPointInfo mixes
 * 64-bit and 32-bit numbers with fixed text buffers. The delete and cancel requests carry only a
 * 40-byte task id. FsVmBackupRequest packs a mode, an upload URL, a count and a 4240-byte vm_infos
 * area, and the create and backup responses both return an FsVmTaskInfo.
 */
using System.Runtime.InteropServices;

namespace HyperVBackup
{
    [StructLayout(LayoutKind.Sequential)]
    unsafe struct FsVmBackupPointInfo
    {
        public long _bk_timestamp;  //int64         指针对本次备份场景，备份点的生成时间。与备份原理中的时间戳对应。
        public int _task_id;        //int32         要求，本次备份场景中，若备份了N台虚拟机，不同虚拟机的备份点中，task_id相同。
        public int _bk_type;//0- full, 1-incr   type备份类型:0-全量,1-增量
        public int _compress_format;//0-None, 1-lzo 压缩方式:0-None,1-lzo
        public int _storage_format;//0-file, 1-block  存储格式:0-file,1-块
        public int _transport_mode;//0-san,1 net传输方式:0-san,1-net
        public int _bk_mode;//0-file, 1-daemon     备份模式:0-文件,1-快照
        /// <summary>
        /// _vm_size lands on offset 32, after one long and six ints, which is already 8-aligned, so
        /// sequential layout adds no padding before it.
        /// </summary>
        public long _vm_size;       //int64 虚拟机大小
        public long _bk_flag;//备份标志位
        /// <summary>
        /// _finish_flag ends at offset 52 and the 1792 bytes of buffers follow. That gives 1844
        /// bytes of fields, padded to 1848 so the struct size is a multiple of its 8-byte
        /// alignment.
        /// </summary>
        public int _finish_flag;//完成标志:0-未完成,1-已完成
        public fixed byte _bk_uuid[128];  //属性中构造哈希表2^64，储存虚拟机备份点
        public fixed byte _parent_bk_uuid[128];//储存该备份点的父母备份点
        public fixed byte _vm_uuid[128];//虚拟机uuid
        public fixed byte _vm_name[128];//虚拟机名
        public fixed byte _host_ip[128];//宿主机ip地址
        public fixed byte _vc_ip[128];//vcenter地址
        public fixed byte _vm_storage_path[256];//虚拟机存储目录
        public fixed byte _user_name[128];          //用户名称
        public fixed byte _user_uuid[128];          //用户uuid
        public fixed byte _full_storage_path[256];      //mount chain 全路径
        public fixed byte _lun_path[256];      //lun全路径
    }

    [StructLayout(LayoutKind.Sequential)]
    unsafe struct FsVmCreateTaskRequest
    {
        public int task_type;
    }

    [StructLayout(LayoutKind.Sequential)]
    unsafe struct FsVmCreateTaskResponse
    {
        public FsVmTaskInfo task_info;
    }

    [StructLayout(LayoutKind.Sequential)]
    unsafe struct FsVmDeleteTaskRequest
    {
        public fixed byte task_uuid[40];
    }

    [StructLayout(LayoutKind.Sequential)]
    unsafe struct FsVmCancelTaskRequest
    {
        public fixed byte task_uuid[40];
    }

    [StructLayout(LayoutKind.Sequential)]
    unsafe struct FsVmDelPointRequest
    {
        public fixed byte storage_path[1024];
        public fixed byte snap_label_timestamp[256];
        public fixed byte vm_uuid[40];
    }

    [StructLayout(LayoutKind.Sequential)]
    unsafe struct FsVmBackupRequest
    {
        public fixed byte task_uuid[40];
        public int mode;
        public fixed byte upload_url[256];
        public int vm_count;
        /// <summary>
        /// vm_infos starts at offset 304 (40 + 4 + 256 + 4), making 4544 bytes in all.
        /// </summary>
        public fixed byte vm_infos[4240];
    }

    [StructLayout(LayoutKind.Sequential)]
    unsafe struct FsVmBackupResponse
    {
        public FsVmTaskInfo task_info;
    }
}
