/*
 * Disk list header of two ints, followed by a 102400-byte inline buffer.
 */
using System.Runtime.InteropServices;

namespace HyperVBackup
{
    [StructLayout(LayoutKind.Sequential)]
    unsafe struct FsHostDiskInfoList
    {
        public int disk_count;
        public int reserved;
        public fixed byte disk_info_list[100*1024];//100kb
    }
}
