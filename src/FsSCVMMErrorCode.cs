/*
 * SCVMM result codes, from 0 for success up to 4.
 */
namespace HyperVBackup
{
    enum FsSCVMMErrorCode
    {
        Fs_OK = 0,
        Fs_INVALID_OPERATION = 1,
        Fs_RARAMETER_ERROR = 2,
        Fs_CMDLET_INVOCATION = 3,
        Fs_FALIURE=4
    }
}
