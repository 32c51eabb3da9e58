/*
 * Security sensor handler that receives the raising instance and SecuritySensorArgs.
 */
namespace GARVIDEX.TSV.HardwareInterfaces
{
    public delegate void SecuritySensorHandler(object instance, SecuritySensorArgs eventArgs);
}
