/*
 * Defines door-lock and tilt sensing. Callers release or secure the door and read DoorLockState
 * and TiltState. The sensors raise SecuritySensor events, tagged either DoorStatusChange or
 * TiltStatusChange.
 */
namespace GARVIDEX.TSV.HardwareInterfaces
{
  public enum DoorLockState
  {
    Unsecured = 0,
    Secured   = 1,
    Unopened  = 2,
    Unknown   = 3
  }

  public enum TiltState
  {
    Tilted = 0,
    Level  = 1,
    Unknown = 2
  }

  public enum SecurityEvent
  {
    DoorStatusChange = 0,
    TiltStatusChange = 1
  }

  public delegate void SecuritySensorHandler(
    object instance,
    SecuritySensorArgs eventArgs);

  public interface ISecuritySensors
  {
    void ReleaseDoor();
    void SecureDoor();
    DoorLockState GetDoorState();
    TiltState GetTiltState();
    event SecuritySensorHandler SecuritySensor;
  }
}
