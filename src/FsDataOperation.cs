/*
 * Data operation kinds numbered 1 to 5; a zeroed field matches no member.
 */
namespace HyperVBackup
{
    enum FsDataOperation
    {
        FS_READ_DATA = 1,
        FS_WRITE_DATA = 2,
        FS_READ_XML = 3,
        FS_WRITE_XML = 4,
        FS_WRITE_XML2 = 5,
    }
}
