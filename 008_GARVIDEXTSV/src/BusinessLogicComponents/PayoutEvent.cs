/*
 * Payout stages: start, an amount paid, then success or failure.
 */
namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public enum PayoutEvent
    {
        PAYOUT_START,
        PAYOUT_PAID,
        PAYOUT_COMPLETE_SUCCESS,
        PAYOUT_COMPLETE_FAIL
    }
}
