namespace HyperVBackup
{
    /// <summary>
    /// Status ints the decompressor reports, the same numbers as FsCompressCode.
    /// </summary>
    enum DSCompressStatus
    {
        COMPRESS_STATUS_COMPLETED = 0,
        COMPRESS_STATUS_CONTINUE = 1,
        COMPRESS_STATUS_FAILED = 2,
    }
}
