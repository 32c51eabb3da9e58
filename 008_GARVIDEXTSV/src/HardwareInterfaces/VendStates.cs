/*
 * Orders vend progress states, with UNKNOWN (0) as the default.
 */
namespace GARVIDEX.TSV.HardwareInterfaces
{
    internal enum VendStates
    {
        UNKNOWN = 0,
        VEND_PENDING,
        VEND_IN_PROGRESS,
        VEND_SUCCESS,
        VEND_FAILURE
    }
}
