/*
 * Asynchronous machine event kinds; OtherEvent, value 0, is the type's default value.
 */
namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public enum JofemarAsyncEvent
    {
        OtherEvent = 0,
        DoorOpened = 1,
        DoorClosed = 2,
        DoorError = 3,
        Keypress = 4,
        OutOfService = 5,
        InService = 6,
    }
}
