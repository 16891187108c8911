/*
 * Two task kinds with explicit values: backup 0, recover 1.
 */
namespace HyperVBackup
{
    enum FsTaskType
    {
        FS_TT_BACKUP = 0,
        FS_TT_RECOVER = 1,
    }
}
