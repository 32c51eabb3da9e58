namespace GARVIDEX.TSV.BusinessLogicComponents
{
    /// <summary>
    /// Defines types of devices pay out devices.
    /// </summary>
    public enum DeviceType
    {
        Printer = 0,
        Credit = 1,
        Cash = 2,
    }
}
