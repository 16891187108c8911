/*
 * FS_RM_INCR and HYPERV_RM_LANFREE share the value 1 and cannot be told apart at runtime.
 */
namespace HyperVBackup
{
    enum FsRecoverMode
    {
        FS_RM_FULL = 0,
        FS_RM_INCR = 1,
        HYPERV_RM_MNT = 2,//mount fc disk
        HYPERV_RM_LANFREE = 1,
    }
}
