/*
 * Lock reading: -1 for unknown, 0 for locked and 1 for unlocked.
 */
namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public enum DoorLockStatus
    {
        DoorLockStatusUnknown = -1,
        DoorLocked = 0,
        DoorUnlocked = 1
    }
}
