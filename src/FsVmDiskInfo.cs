using System.Runtime.InteropServices;

namespace HyperVBackup
{
    /// <summary>
    /// 虚拟机磁盘信息      size:280
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    unsafe struct FsVmDiskInfo
    {
        /// <summary>
        /// 256 + 3*8 = 280 bytes.
        /// </summary>
        public fixed byte vm_disk_name[256];        ///< 虚拟磁盘文件名称
        public ulong vm_disk_virtual_size;  ///< 虚拟磁盘配置大小
        public ulong vm_disk_physical_size; ///< 虚拟磁盘实际占用大小
        public ulong vm_disk_chain_size;    ///< 虚拟磁盘链占用大小
    }

    /// <summary>
    /// 虚拟机磁盘列表
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    unsafe struct FsVmDiskList
    {
        public int vm_disk_count;      ///< 虚拟磁盘数目
        public int reserved;           ///< 保留变量
        /// <summary>
        /// Raw pointer to vm_disk_count entries; the memory is owned elsewhere and must outlive
        /// this struct.
        /// </summary>
        public FsVmDiskInfo* vm_disk_list;      ///< 虚拟磁盘指针
    }
}
