/*
 * Bin door states; Indeterminate is 0 and so the type's default value.
 */
namespace GARVIDEX.TSV.HardwareInterfaces
{
    public enum BinDoorState
    {
        Indeterminate = 0,
        Open = 1,
        Closed = 2
    }
}
