namespace GARVIDEX.TSV.BusinessLogicComponents
{
    /// <summary>
    /// Defines indexes the GUI uses as signals to the MasterController for displaying underscore.
    /// </summary>
    public enum IndicatorSelectorNdx
    {
        Printer = 0,
        Credit = 1,
        Cash = 2,
    }
}
