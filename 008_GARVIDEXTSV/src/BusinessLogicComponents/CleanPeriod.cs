/*
 * Choices for a cleaning schedule, numbered from zero: never, periodic, daily.
 */
namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public enum CleanPeriod
    {
        Never,
        Periodic,
        Daily
    }
}
