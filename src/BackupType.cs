/*
 * Three backup kinds as plain int constants; full is 1 here, while FsBackupMode numbers full as 0.
 */
namespace HyperVBackup
{
    public static class BackupType
    {
        public const int Full = 1;
        public const int Increase = 2;
        public const int Diffrent = 3;
    }
}
