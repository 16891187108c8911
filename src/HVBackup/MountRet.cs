/*
 * Lives in namespace HVBackup, not HyperVBackup; holds two 256-byte buffers, mount directory then
 * device name.
 */
namespace HVBackup
{
    public unsafe struct MountRet
    {
        public fixed byte real_mount_dir[256];
        public fixed byte device_name[256];
    }
}
