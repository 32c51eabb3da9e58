/*
 * Declares the delegates and the contract for a cash acceptor and payout unit. Callers enable or
 * disable acceptors, read, debit or reset the credit balance, pay out amounts, clear jams and set
 * outputs. The unit reports credit balance changes, switch changes, payout status and coin returns
 * through its four events.
 */
using GARVIDEX.TSV.BusinessLogicComponents;
using GARVIDEX.TSV.HardwareInterfaces.PI;

namespace GARVIDEX.TSV.HardwareComponents
{
    internal delegate void CashInsertedDelegate(HardwareInterfaces.CreditBalanceChangedEventArgs args);
    public delegate void CreditBalanceChangedHandler(HardwareInterfaces.CreditBalanceChangedEventArgs e);
    public delegate void SwitchStateChangedHandler( SwitchEventArgs e );
    public delegate void PayoutStatusHandler( PayoutEventArgs e );
    public delegate void CoinReturnHandler( );

    public interface IPaylink
    {
        /********
         * EVENTS
         ********/
        event CreditBalanceChangedHandler       OnCreditBalanceChanged;
        event SwitchStateChangedHandler         OnSwitchStateChanged;
        event PayoutStatusHandler               OnPayoutStatus;
        event CoinReturnHandler                 OnCoinReturn;

        void Enable();
        void Disable();
        void Payout( int amount );
        void ClearJam();
        /// <summary>
        /// Unlike Payout, this returns a PAY_STATUS and reports the amount paid through paidOut.
        /// </summary>
        PAY_STATUS Payout2(int amount, out int paidOut);
        void ResetCreditBalance();
        void DebitCreditBalance(int amount);
        void SetOutput( int output, bool enabled );
        void DisableAllAcceptors();
        void EnableAllAcceptors();
        void GetAvailableValue();
        int CreditBalance();   
    }
}
