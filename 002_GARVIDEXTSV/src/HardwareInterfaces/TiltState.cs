/*
 * Tilt readings; Tilted is 0 and so the type's default value.
 */
namespace GARVIDEX.TSV.HardwareInterfaces
{
    public enum TiltState
    {
        Tilted = 0,
        Level = 1,
    }
}
