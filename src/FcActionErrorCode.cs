/*
 * Result codes for FC LUN actions: 0 is success, 1 a generic error, and 10 through 18 name the
 * specific step that failed.
 */
namespace HyperVBackup
{
    enum FcActionErrorCode
    {
        FC_ACTION_OK = 0,
        FC_ACTION_ERROR = 1,
        FC_GET_LUN_DEVICE_NUMBER_FAILED = 10,    /** 获取设备编码失败 **/
        FC_GET_LUN_DEVICE_PATH_FAILED = 11,
        FC_DO_FORMAT_DEVICE_FAILED = 12,
        FC_DO_UMOUNT_LUN_FAILED = 13,
        FC_DO_MOUNT_LUN_FAILED = 14,
        FC_LUN_IS_NOT_MOUNTED = 15,
        FC_AGENT_GET_ADAPTER_FAILED = 16,
        FC_AGENT_SCAN_STORAGE_FAILD = 17,
        FC_AGENT_CREATE_DIR_FAILD = 18,
    }
}
