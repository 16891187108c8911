/*
 * Response wrapping a single host disk list; it adds no fields of its own.
 */
namespace HyperVBackup
{
    struct FsGetHostDiskInfoListResponse
    {
        public FsHostDiskInfoList disk_list;
    }
}
