/*
 * Compression choices start at 1, so a zeroed field matches no member.
 */
namespace HyperVBackup
{
    enum FsCompressMode
    {
        NON_COMPRESS = 1,
        COMPRESS_WITH_LZOP = 2,
    }
}
