/*
 * Task status codes 0 to 9; the values are explicit, so reordering members keeps their numbers.
 */
namespace HyperVBackup
{
    enum FsTaskStatus
    {
        FS_TS_CREATED = 0,
        FS_TS_RUNNING = 1,
        FS_TS_FINISH = 2,
        FS_TS_ERROR = 3,
        FS_TS_CANCELED = 4,
        FS_TS_SNAPSHOT = 5,
        FS_TS_TRANS_DATA = 6,
        FS_TS_PREPARING_DATA = 7,
        FS_TS_MERG_DATA = 8,
        FS_TS_WAITTING = 9,
    }
}
