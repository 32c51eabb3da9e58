/*
 * Indicator index order printer, credit, cash, which matches DeviceType's values 0 to 2.
 */
namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public enum IndicatorSelectorNdx
    {
        Printer,
        Credit,
        Cash
    }
}
