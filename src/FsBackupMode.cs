/*
 * Two backup modes, full 0 and incremental 1; BackupType numbers these kinds differently.
 */
namespace HyperVBackup
{
    enum FsBackupMode
    {
        FS_BM_FULL = 0,
        FS_BM_INCR = 1,
    }
}
