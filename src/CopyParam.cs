namespace HyperVBackup
{
    /// <summary>
    /// One file for FileCopy: where it is read from, where it goes, and its size in bytes.
    /// </summary>
    class CopyParam
    {
        public string SrcFile;
        public string DstFile;
        public long Size;
    }
}
