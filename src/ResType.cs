namespace HyperVBackup
{
    /// <summary>
    /// ResourceType values of Msvm_ResourceAllocationSettingData for a virtual hard disk image and
    /// a DVD drive.
    /// </summary>
    enum ResType : ushort
    {
        DVD = 16,
        Disk = 21,
    }
}
