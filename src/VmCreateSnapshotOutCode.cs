namespace HyperVBackup
{
    /// <summary>
    /// Return value of CreateVirtualSystemSnapshot when the machine is in a state that takes no
    /// snapshot (the WMI "invalid state" code).
    /// </summary>
    enum VmCreateSnapshotOutCode : uint
    {
        VmOffline = 32775,
    }
}
