namespace HyperVBackup
{
    /// <summary>
    /// Status ints the compressor reports: more output is pending for the same input, or the call
    /// failed. A finished call reports 0.
    /// </summary>
    enum FsCompressCode
    {
        FS_COMPRESS_MORE_DATA = 1,
        FS_COMPRESS_FLUSED = 2,
        FS_COMPRESS_ERROR = FS_COMPRESS_FLUSED,
    }
}
