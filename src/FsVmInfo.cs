/*
 * Three VM records of different shapes. FsVmInfo is inline buffers followed by three ints.
 * FsVmInfo2 holds a managed string, so it has no fixed byte layout. FsVmInfo3 pairs a 40-byte id
 * and a 128-byte name with an int state.
 */
using System.Runtime.InteropServices;

namespace HyperVBackup
{
    [StructLayout(LayoutKind.Sequential)]
    unsafe struct FsVmInfo
    {
        public fixed byte vm_name[128]; ///< 虚拟便利名称
        public fixed byte recover_path[256]; ///< 恢复路径
        public fixed byte vm_uuid[40]; ///< 虚拟管理uuid 唯一标识符
        public fixed byte backup_storage_path[256];//储存路径
        public fixed byte full_backup_storage_path[256];//链路名
        public fixed byte last_link_name[256];
        public fixed byte target_wwn[128];
        /// <summary>
        /// The byte buffers end at offset 1320 (128 + 256 + 40 + 3×256 + 128), so the three ints
        /// follow unpadded, for 1332 bytes in all.
        /// </summary>
        public int lun_number;
        public int link_length;
        public int compress_mode;
    }

    [StructLayout(LayoutKind.Sequential)]
    unsafe struct FsVmInfo2
    {
        public string vm_name; ///< 虚拟便利名称
        public int vm_state;//虚拟机状态
    }

    [StructLayout(LayoutKind.Sequential)]
    unsafe struct FsVmInfo3
    {
        public fixed byte vm_uuid[40];
        public fixed byte vm_name[128]; ///< 虚拟便利名称
        public int vm_state;
    }
}
