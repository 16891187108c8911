/*
 * Compression types numbered from 1; M_UNUSED, at 4, closes the range.
 */
namespace HyperVBackup
{
    public enum FsCompressType
    {
        M_LZO1X_1 = 1,      /* default */
        M_LZO1X_1_15 = 2,   /* alternative */
        M_LZO1X_999 = 3,    /* best compression */
        M_UNUSED = 4
    }
}
