namespace HyperVBackup
{
    /// <summary>
    /// Error codes carried in the error_code field of data, file and task replies; zero stays "no
    /// error", so every member is non-zero.
    /// </summary>
    enum FsAckErrCodeEx
    {
        FS_ACK_OBJECT_NOT_FOUND_ERROR = 1,
        FS_ACK_WRONG_ARGUEMENT_ERROR = 2,
        FS_ACK_CREATE_DIR_ERROR = 3,
        FS_ACK_NO_VHD_ERROR = 4,
        FS_ACK_SCAN_VM_ERROR = 5,
        FS_ACK_MERGE_IN_PROGRESS_ERROR = 6,
        FS_ACK_NODE_UNSUPPORT_ERROR = 7,
    }
}
