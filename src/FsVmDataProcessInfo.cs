/*
 * error_code is followed by 4 padding bytes, so retlen starts at offset 8 and the struct is 16
 * bytes.
 */
using System.Runtime.InteropServices;

namespace HyperVBackup
{
    [StructLayout(LayoutKind.Sequential)]
    unsafe struct FsVmDataProcessInfo
    {
        public int error_code;
        public ulong retlen;
    }
}
