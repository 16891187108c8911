/*
 * Fixed 80-byte disk record made of two 40-byte inline buffers, name first, then space.
 */
using System.Runtime.InteropServices;

namespace HyperVBackup
{
    //struct FsDiskInfo total:80
    [StructLayout(LayoutKind.Sequential)]
    unsafe struct FsDiskInfo
    {
        public fixed byte name[40];
        public fixed byte space[40];
    }
}
