/*
 * Declares the record shapes for talking to the FS side and for tracking backup points. Most types
 * carry sequential layout, so their fields stay in declared order when marshaled to native memory.
 * Text that must sit inline uses fixed byte buffers, which makes those structs unsafe and gives
 * them a constant size. Other structs keep managed strings or PowerShell results, and two enums
 * name compression outcomes and what to do with a snapshot. No methods live here.
 */
using System;

using System.Management;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Runtime.InteropServices;
using System.Collections.ObjectModel;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Sockets;

namespace HyperVBackup
{
    /// <summary>
    /// Sequential layout with the default ANSI character set, so each string field marshals as a
    /// pointer to a separate string rather than as inline characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct disk_path_parent_pair{
        public string child_disk_path;
        public string parent_disk_path;
    }
    //代理与FS通信结构体

        //备份点保存结构体
        struct localBackupPointInfo
	    {
            /// <summary>
            /// The _bk_flag, _is_finish and _bk_type integers sit beside this timestamp in a plain
            /// struct with no layout attribute, so this record is for managed use and is not tied
            /// to an explicit byte layout.
            /// </summary>
            public long _bk_timestamp;              // 备份创建时间 
	        public int _task_id;	                // 备份任务id
	        public string _serialnumber;  	        // 系列号【搜索虚机需要需要的信息必须具备全局唯一性，用于保证会话id不重复】
	        public string _snap_label;    	        // 虚拟化快照名称
	        public string _bk_uuid;       	        // 当前备份点Id
	        public string _parent_bk_uuid;          // 父备份点Id
	        public string _vm_uuid;       	        // 虚机的Id
	        public string _vm_name;       	        // 虚机的名称
	        public string _host_ip;       	        // 虚机所在的宿主机ip   
	        public string _vc_ip;         	        // 虚机所在的vcenterip	
	        public string _vm_storage_path;         // 虚机所在的存储路径
	        public string _user_name;     	        // 虚机所属的用户名
	        public string _user_uuid;               // 创建备份点的用户的uuid
	        public int _bk_type;          	        // 永久备份数据是否可见：0：  1：【备份挂装成文件系统，映射到本地可以预览文件（全量可见，增量不可见/windows格式）】
	        public int _compress_format;  	        // 是否是压缩格式保存的：0：非压缩； 1：压缩(lzo_lzop)
	        
            public long _vm_size;         	        // 备份虚机镜像的大小（用来构建解压缩所需要的内存大小，m_iXXXSize用于通信所需要的参数大小）
	        public int _storage_format;             // 存储格式: 
	        public long _bk_flag;         	        // 备份完成的状态(置位)
	        
            public string _full_storage_path; 	    // 最终存储路径
	        public string _lun_path;      	        // 虚机存储的物理设备的路径（提供给存储方案vender的光驱映射使用）
            public int _transport_mode;             // 传输模式：hotadd;san;nbd【通过表结构等方式进行传输生成最终点时候的传输模式】
            public int _bk_mode;                    // 生成备份点的模式：full-backup;incrazement-backup
            public int _is_finish;                  // 备份完成的标记：0：未完成 1：已完成
            
	    };

        //cmdletRet：cmdlet执行返回结构
        struct cmdletRet
        {
            public FsSCVMMErrorCode error_code;
            /// <summary>
            /// Holds whatever objects the PowerShell invocation produced, paired with the error
            /// code above.
            /// </summary>
            public System.Collections.ObjectModel.Collection<PSObject> retData; //对于返回VMList的cmdlet，返回的数据为<VMs>
        };
        [StructLayout(LayoutKind.Sequential)]
        unsafe struct HypervFsVmGetInfoRequest
        {
            /// <summary>
            /// The 128 bytes are stored inside the struct, so a UUID longer than the buffer cannot
            /// be carried.
            /// </summary>
            public fixed byte target_vm_uuid[128];
        }
        [StructLayout(LayoutKind.Sequential)]
        struct HypervFsVmGetInfoResponse
        {
            public UInt64 disk_total_size;
        }
        // Agent恢复虚机的cmdlet请求参数
        [StructLayout(LayoutKind.Sequential)]
        unsafe struct FsVmMountLunInfoRequest
        {
            /// <summary>
            /// The directory and the target name are held inline, using 512 and 128 bytes, ahead of
            /// the two ints.
            /// </summary>
            public fixed byte relative_mount_dir[512];
            public fixed byte target_name[128];
            public int mount_lun_number;
            public int need_format;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FsVmMountLunInfoResponse
        {
            public int ret_error_code;
        }
        //LzopCompressResult:压缩结果
        enum LzopCompressResult
        {
            /// <summary>
            /// Numbering starts at 1, so INCOMPLETE is 2 and COMPLETE is 3; a default value of 0
            /// matches no member.
            /// </summary>
            LZOP_COMPRESS_FAILED = 1,
            LZOP_COMPRESS_INCOMPLETE,
            LZOP_COMPRESS_COMPLETE

        };

        //供FS调用
        [StructLayout(LayoutKind.Sequential)]
        struct FsVolInfo
        {
            public string vol_id;
            public string vol_type;
            public string vol_url;
            public string vol_snap;
            public UInt64 vol_virtual_size;
            public UInt64 vol_physical_size;
        };

        [StructLayout(LayoutKind.Sequential)]
        struct LocalAgentBasicInfo
        {
            public int os_version_int;
            public string os_version_str;
            public string computer_name;
            public string computer_id;
            public string mac_addr;
        }
        [StructLayout(LayoutKind.Sequential)]
        unsafe struct FsVmTaskInfo
        {
            /// <summary>
            /// The same 40-byte task UUID width repeats in the recover, progress and read/write
            /// requests.
            /// </summary>
            public fixed byte task_uuid[40];
            public int task_status;
            public int error_code;
            /// <summary>
            /// This field is embedded by value and is last, so its size sets where the struct ends.
            /// </summary>
            public FsProgressInfo task_progress;
        }

        [StructLayout(LayoutKind.Sequential)]
        unsafe struct FsVmRecoverRequest
        {
            public fixed byte task_uuid[40];
            public int mode;
            public int cover;
            public fixed byte download_url[256];
            public int vm_count;
            public fixed byte lanfree_target_wwn[128];
            public int lanfree_lun_number;
            /// <summary>
            /// The buffer holds 4096 + 144 = 4240 bytes inline.
            /// </summary>
            public fixed byte vm_info[4096 + 144];
        }

        //FFS管理查询接口供cmdlet调用时所使用的数据结构
        [StructLayout(LayoutKind.Sequential)]
        struct FsVmScanDsResponse
        {
            public FsDsInfoList ds_list;
        }
        [StructLayout(LayoutKind.Sequential)]
        struct FsVmScanVmsResponse
        {
            /// <summary>
            /// This embeds the whole FsVmInfoList, so the response carries its 102400-byte array
            /// directly rather than a pointer.
            /// </summary>
            public FsVmInfoList vm_list;
        }
        [StructLayout(LayoutKind.Sequential)]
        unsafe struct FsVmRecoverReponse
        {
            public FsVmTaskInfo task_info;
            public fixed byte vm_uuid[40];
        }
        [StructLayout(LayoutKind.Sequential)]
        unsafe struct FsVmProgressRequest
        {
            public fixed byte task_uuid[40];
        }

        [StructLayout(LayoutKind.Sequential)]
        struct FsVmProgressResponse
        {
            public FsVmTaskInfo task_info;
        }
        [StructLayout(LayoutKind.Sequential)]
        unsafe struct FsVmRWDataRequest
        {
            public fixed byte task_uuid[40];
            public fixed byte filepath[256];
            /// <summary>
            /// Offset and datalen are 64-bit, so positions past 4 GB fit.
            /// </summary>
            public UInt64 offset;
            public UInt64 datalen;
            public int operation;
        }

        [StructLayout(LayoutKind.Sequential)]
        unsafe struct FsVmInfoList
        {
            public int vm_count;
            /// <summary>
            /// This int keeps the header at two ints, 8 bytes, before the list bytes.
            /// </summary>
            public int reserved;
            /// <summary>
            /// 100 * 1024 gives 102400 bytes, and vm_count says how many entries are in use.
            /// </summary>
            public fixed byte vm_info_list[100 * 1024];
        }

        //备份结构体定义
    public enum SnapshotOperation
    {
        /// <summary>
        /// Values are explicit, so default(SnapshotOperation) is DELETESNAPSHOT.
        /// </summary>
        DELETESNAPSHOT = 0,
        REMAINSNAPSHOT = 1
    }
}
