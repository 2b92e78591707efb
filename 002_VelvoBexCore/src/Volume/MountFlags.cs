/*
 * Distinct single-bit values for volume symlink mount options, combinable with bitwise OR.
 */
namespace VelvoBex.Core.Volume
{
    public enum MountFlags
    {
        CBFS_SYMLINK_SIMPLE = 0x00010000,
        CBFS_SYMLINK_MOUNT_MANAGER = 0x00020000,
        CBFS_SYMLINK_NETWORK = 0x00040000,
        CBFS_SYMLINK_LOCAL = 0x10000000
    }
}
