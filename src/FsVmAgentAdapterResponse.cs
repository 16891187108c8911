/*
 * Agent reply holding a 128-byte target name and a 128-byte adapter name.
 */
using System.Runtime.InteropServices;
namespace HyperVBackup
{
    [StructLayout(LayoutKind.Sequential)]
    unsafe struct FsVmAgentAdapterResponse
    {
        public fixed byte target_name[128];
        public fixed byte adapter_name[128];
    }
}
