namespace GARVIDEX.TSV.DataTransferObjects
{
    /// <summary>
    /// The aduId that AduRam5000.SetAduRelay takes.
    /// </summary>
    public enum AduDeviceIDs
    {
        ADU8Pin = 1,
        ADU4Pin = 2,
    }
}
