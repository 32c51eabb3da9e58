/*
 * Defines a simple input device that can be enabled or disabled and raises InputEvent. It reports
 * its SensorDataType, its name and whether it supports age verification.
 */
namespace GARVIDEX.TSV.HardwareInterfaces
{
  public enum SensorDataType : int
  {
    SimpleBarcode = 1,
    DlBarcode     = 2,
    CcMagStripe   = 3,
    DlMagStripe   = 4
  }

  public delegate void SimpleInputHandler(
    object instance,
    SimpleInputArgs eventArgs);

  public interface ISimpleInput
  {
    void Enable();
    void Disable();
    event SimpleInputHandler InputEvent;
    SensorDataType SensorDataType { get; }
    string DeviceName { get; }
    bool SupportsAgeVerification { get; } 
  }
}
