/*
 * Exposes a single operation that clears a jam on a device.
 */
namespace GARVIDEX.TSV.HardwareInterfaces
{
    public interface IClearJam 
    {
        void ClearJam();
    }
}
