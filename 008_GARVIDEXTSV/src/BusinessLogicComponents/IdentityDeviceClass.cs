namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public enum IdentityDeviceClass
    {
        /// <summary>
        /// UPC style barcode scanner
        /// </summary>
        Barcode,

        /// <summary>
        /// Reader for devices like credit cards and drivers licenses
        /// </summary>
        MagStripe
    }
}
