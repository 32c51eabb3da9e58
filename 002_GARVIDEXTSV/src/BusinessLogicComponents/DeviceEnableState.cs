namespace GARVIDEX.TSV.BusinessLogicComponents
{
    /// <summary>
    /// A device can either be in the enabled or disabled state.
    /// </summary>
    public enum DeviceEnableState
    {
        Enabled = 0,
        Disabled = 1,
    }
}
