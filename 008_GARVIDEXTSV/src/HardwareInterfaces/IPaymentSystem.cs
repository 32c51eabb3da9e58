/*
 * Defines a payment back end that approves funds for an amount, completes or abandons a sale, and
 * reports inserted cash through OnCashBalanceChanged. ApproveFunds returns OK (0) or a single
 * refusal reason, and CompleteSale returns OK or ERROR.
 */
using GARVIDEX.TSV.BusinessLogicComponents;

namespace GARVIDEX.TSV.HardwareInterfaces
{
    public enum APPROVE_FUNDS_RESULT
    {
        OK = 0,
        TIMED_OUT,
        CANCELED,
        AUTHENTICATION_ERROR,
        INVALID_ACCOUNT,
        INSUFFICIENT_FUNDS,
        NETWORK_ERROR,
        WRONG_NAME,
        WRONG_CVV2,
        WRONG_ZIP_CODE
    }

    public enum COMPLETE_SALE_RESULT
    {
        OK = 0,
        ERROR
    }

    public delegate void CashBalanceChangedHandler( CreditBalanceChangedEventArgs e );
    internal interface IPaymentSystem
    {
        event CashBalanceChangedHandler OnCashBalanceChanged;   // to tell others how much cash
                                                                // a customer has inserted

        void Enable();
        void Disable();
        APPROVE_FUNDS_RESULT ApproveFunds( int amount );
        COMPLETE_SALE_RESULT CompleteSale( int amount );
        void AbandonCreditBalance();
        /// <summary>
        /// Typed int? rather than int, so callers must handle null separately from a zero balance.
        /// </summary>
        int? CreditBalance { get; }
        PaymentMethodEnums PaymentMethod { get; }
    }
}
