/*
 * Door lock and tilt sensors, read either by query or through the SecuritySensor event.
 */
namespace GARVIDEX.TSV.HardwareInterfaces
{
    public interface ISecuritySensors
    {
        void ReleaseDoor();
        void SecureDoor();
        DoorLockState GetDoorState();
        TiltState GetTiltState();

        event SecuritySensorHandler SecuritySensor;
    }
}
