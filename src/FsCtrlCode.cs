/*
 * Control codes selecting the operation a request asks for, in three bands: 0 to 18 for base
 * operations, 50 to 59 for the Hyper-V extension and 80 to 84 for the SCVMM extension. Numbers
 * between the bands are unassigned.
 */
namespace HyperVBackup
{
    enum FsCtrlCode
    {
        FS_CTRL_HOST_AUTHENCATION = 0,
        FS_CTRL_SCAN_VMS = 1,
        FS_CTRL_SCAN_DS = 2,
        FS_CTRL_BACKUP = 3,
        FS_CTRL_RECOVERY = 4,
        FS_CTRL_CREATE_TASK = 5,
        FS_CTRL_DELETE_TASK = 6,
        FS_CTRL_CANCEL_TASK = 7,
        FS_CTRL_TASK_PROGRESS = 8,
        FS_CTRL_GET_HOST_DISK_INFO = 9,
        FS_CTRL_DELETE_VM = 10,
        FS_CTRL_GET_UUID = 11,
        FS_CTRL_DEL_SNAPSHOT = 12,
        FS_CTRL_GET_DATA = 13,
        FS_CTRL_GET_FILES = 14,
        FS_CTRL_START_TASK = 15,
        FS_CTRL_DEL_BACKUPPOINT = 16,
        FS_CTRL_GET_SNAPSHOT_MERGE_STATUS = 17,
        FS_CTRL_GET_VM_INFO = 18,

        //hyper-v ext
        FS_CTRL_MOUNT_FC_LUN = 50,
        /// <summary>
        /// FS_CTRL_UNMOUNT_FC_LUN (51) and FS_CTRL_UMOUNT_FC_LUN (56) are distinct values, so
        /// choose by number rather than by name.
        /// </summary>
        FS_CTRL_UNMOUNT_FC_LUN = 51,
        FS_CTRL_GET_available_AGENT_FC_TARGET = 52,
        FS_CTRL_WRITE_CONFIG_FILE = 53,
        FS_CTRL_GET_BACKUPPOINT_INFO = 54,
        FS_CTRL_READ_CONFIG_FILE = 55,
        FS_CTRL_UMOUNT_FC_LUN = 56,
        FS_CTRL_GET_BACKUPPOINT_SIZE = 57,
        FS_CTRL_CHECK_BACKUPPOINT_EXIST = 58,
        FS_CTRL_CHECK_FC_LUN_IS_MOUNTED = 59,
        //scvmm ext
        FS_CTRL_CHECK_SCVMM_NODE = 80,
        FS_CTRL_SCAN_SCMANAGE_HOST = 81,
        FS_CTRL_SCAN_SCMANAGE_VM = 82,
        FS_CTRL_GET_AGENT_BASIC_INFO = 83,
        FS_CTRL_SCAN_SCMANAGE_CLUSTER = 84,
    }
}
