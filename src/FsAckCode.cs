/*
 * Acknowledgement codes carried in FsAckPacket.ack_code; FS_ACK_OK is 0 and each failure takes its
 * own nonzero value, contiguous from 1 to 28.
 */
namespace HyperVBackup
{
    enum FsAckCode
    {
        FS_ACK_OK = 0,
        FS_ACK_ERR = 1,
        FS_ACK_VM_NOT_FOUND = 2,
        FS_ACK_VM_NOT_RUNNING = 3,
        FS_ACK_CREATE_VM_FAILED = 4,
        FS_ACK_DELETE_VM_FAILED = 5,
        FS_ACK_SHUTDOWN_VM_FAILED = 6,
        FS_ACK_CREATE_SNAP_FAILED = 7,
        FS_ACK_DELETE_SNAP_FAILED = 8,
        FS_ACK_PREPARE_DATA_FAILED = 9,
        FS_ACK_RECOVER_INCR_FAILED = 10,
        FS_ACK_TRANS_FAILED = 11,
        FS_ACK_DS_NOT_FOUND = 12,
        FS_ACK_DS_FULL = 13,
        FS_ACK_TASK_NOT_FOUND = 14,
        FS_ACK_TASK_WRONG_STATUS = 15,
        FS_ACK_TASK_START_FAILED = 16,
        FS_ACK_TASK_NON_CANCEL = 17,
        FS_ACK_NO_VIRTUAL_STORE_FOUND = 18,
        FS_ACK_NO_VM_IN_VIRTUAL_STORE = 19,
        FS_ACK_INVALID_SNAP_CHAIN = 20,
        FS_ACK_DISK_COUNT_NOT_MATCH = 21,
        FS_ACK_MOUNT_RECOVERY_NOT_SUPPORT = 22,
        FS_ACK_SELECT_DIR_NOT_EXIST = 23,
        FS_ACK_MOUNT_FC_LUN_FAILD = 24,
        FS_ACK_UMOUNT_FC_LUN_FAILD = 25,
        FS_ACK_GET_LUN_DISK_INFO_FAILED = 26,
        FS_ACK_WRITE_DISK_DATA_FAILED = 27,
        /// <summary>
        /// Every value is explicit, so inserting a member elsewhere does not shift existing
        /// numbers; a new code should take 29 or above to stay distinct.
        /// </summary>
        FS_ACK_AUTH_FAILED = 28,
    }
}
