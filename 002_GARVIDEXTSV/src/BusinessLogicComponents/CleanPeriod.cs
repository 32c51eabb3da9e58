/*
 * Cleaning schedule choices, each given an explicit value from 0 to 2.
 */
namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public enum CleanPeriod
    {
        Never = 0,
        Periodic = 1,
        Daily = 2
    }
}
