/*
 * Config file record with 256- and 128-byte name buffers, a 1047000-byte inline data area, then
 * data_len.
 */
using System.Runtime.InteropServices;

namespace HyperVBackup
{
    [StructLayout(LayoutKind.Sequential)]
    unsafe struct FsVmBackupConfigInfo
    {
        public fixed byte relative_storage_path[256];
        public fixed byte config_file_name[128];
        public fixed byte file_data[1047000];
        public int data_len;
    }
}
