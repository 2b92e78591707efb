/*
 * Four volume mount states: two settled, two in transition between them.
 */
namespace VelvoBex.Core.Volume
{
    public enum MountState
    {
        Mounted,
        Mounting,
        Unmounted,
        Unmounting
    }
}
