namespace HyperVBackup
{
    /// <summary>
    /// Backup failure causes reported in a task's error_code; none is zero, which a finished
    /// lan-free copy reports.
    /// </summary>
    enum FsErrorCode
    {
        FS_ERR_NOT_ENOUGH_SPACE = 30,
        FS_ERR_NO_LAN_FREE_DISK = 31,
        FS_ERR_NO_VALID_SNAP_CHAIN = 32,
    }
}
