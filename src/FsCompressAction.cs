/*
 * Two actions with implicit values: LZOP_RUN is 0 and LZOP_FLUSH is 1.
 */
namespace HyperVBackup
{
    public enum FsCompressAction
    {
        LZOP_RUN,
        LZOP_FLUSH
    }
}
