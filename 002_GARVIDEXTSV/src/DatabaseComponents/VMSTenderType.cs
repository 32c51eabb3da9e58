/*
 * Tender kinds numbered from 1, so 0 is not a named member.
 */
namespace GARVIDEX.TSV.DatabaseComponents
{
    public enum VMSTenderType
    {
        CASH = 1,
        CREDIT_CARD = 2,
        DEBIT_CARD = 3
    }
}
