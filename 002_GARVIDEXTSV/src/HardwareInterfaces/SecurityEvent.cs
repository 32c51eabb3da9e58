/*
 * Kinds of security sensor change, door and tilt, numbered 0 and 1.
 */
namespace GARVIDEX.TSV.HardwareInterfaces
{
    public enum SecurityEvent
    {
        DoorStatusChange = 0,
        TiltStatusChange = 1,
    }
}
