/*
 * Payout progress stages, numbered 0 to 3 implicitly in the listed order.
 */
namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public enum PayoutEvent
    {
        PAYOUT_START = 0,
        PAYOUT_PAID,
        PAYOUT_COMPLETE_SUCCESS,
        PAYOUT_COMPLETE_FAIL
    }
}
