/*
 * Payment methods a sale can use, numbered from zero starting at CASH.
 */
namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public enum PaymentMethodEnums
    {
        CASH,
        CREDIT_CARD,
        DEBIT_CARD,
        PRIVATE_DEBIT_CARD,
        WEBERP_MEMBER
    }
}
