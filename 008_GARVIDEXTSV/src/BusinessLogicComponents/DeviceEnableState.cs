/*
 * Two-state device switch: Enabled is 0 and Disabled is 1.
 */
namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public enum DeviceEnableState
    {
        Enabled,
        Disabled
    }
}
