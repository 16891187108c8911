/*
 * SCVMM enable request of two 128-byte inline buffers, account then password, and a reply whose
 * is_scvmm_enable is an int flag.
 */
using System.Runtime.InteropServices;

namespace HyperVBackup
{
    //size is 256
    [StructLayout(LayoutKind.Sequential)]
    unsafe struct FsSCEnableRequest
    {
        public fixed byte login_user_account[128];
        public fixed byte login_user_passwd[128];
    }

    struct FsSCEnableResponse
    {
        public int is_scvmm_enable;
        public int reserved;
    }
}
