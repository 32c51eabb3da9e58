/*
 * Unprompted machine events: door changes, keypresses and service state, with OtherEvent (0) for
 * everything else.
 */
namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public enum JofemarAsyncEvent
    {
        OtherEvent,
        DoorOpened,
        DoorClosed,
        DoorError,
        Keypress,
        OutOfService,
        InService
    }
}
