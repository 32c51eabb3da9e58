/*
 * Door reading: -1 for unknown, 0 for closed and 1 for open, laid out like DoorLockStatus.
 */
namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public enum DoorStatus
    {
        DoorStatusUnknown = -1,
        DoorClosed = 0,
        DoorOpen = 1
    }
}
