/*
 * Overall total and completed sizes, then the current disk's 40-byte name and that disk's own
 * total and completed sizes.
 */
using System.Runtime.InteropServices;

namespace HyperVBackup
{
    [StructLayout(LayoutKind.Sequential)]
    unsafe struct FsProgressInfo
    {
        public ulong total_size;
        public ulong completed_size;
        public fixed byte current_disk[40];
        public ulong disk_total_size;
        public ulong disk_completed_size;
    }
}
