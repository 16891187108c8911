/*
 * Holds only vm_conf_name, a single 256-byte inline buffer.
 */
using System.Runtime.InteropServices;

namespace HyperVBackup
{
    [StructLayout(LayoutKind.Sequential)]
    unsafe struct FsVmConfInfo
    {
        public fixed byte vm_conf_name[256];
    }
}
