/*
 * File lookup record: a 40-byte task id, two ints, then a 256-byte path, for 304 bytes with no
 * padding.
 */
using System.Runtime.InteropServices;

namespace HyperVBackup
{
    [StructLayout(LayoutKind.Sequential)]
    unsafe struct FsVmFileInfo
    {
        public fixed byte task_uuid[40];
        public int find;   /// 0为未查找到1为查找到
        public int error_code; ///< 错误码
        public fixed byte file_path[256];   ///< 路径
    }
}
