namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public enum GuiMode
    {
        /// <summary>
        /// GUI mode for display Main GUI and Language GUI
        /// </summary>
        Idle = 0,
        OutOfService = 1,
        Other = 2,
    }
}
