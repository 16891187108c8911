/*
 * Login request with two 20-byte inline buffers, user name then password, plus a one-boolean
 * reply.
 */
using System.Runtime.InteropServices;

namespace HyperVBackup
{
    [StructLayout(LayoutKind.Sequential)]
    unsafe struct FsHostAuthenticationRequest
    {
        public fixed byte usrname[20];
        public fixed byte password[20];
    }

    struct FsHostAuthenticationResponse
    {
        public bool is_right;
    }
}
