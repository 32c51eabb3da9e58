/*
 * Device kinds printer, credit and cash, in the same order as IndicatorSelectorNdx.
 */
namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public enum DeviceType
    {
        Printer,
        Credit,
        Cash
    }
}
