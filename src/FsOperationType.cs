namespace HyperVBackup
{
    /// <summary>
    /// The mode of a delete-snapshot request: by label deletes the one snapshot with that label,
    /// any other mode keeps it and deletes the other backup snapshots.
    /// </summary>
    enum FsOperationType
    {
        OP_TYPE_DEL_SNAPSHOT_BY_LABEL = 1,
    }
}
