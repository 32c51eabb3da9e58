namespace GARVIDEX.TSV.HardwareComponents
{
    using System;
    
    using GARVIDEX.TSV.BusinessLogicComponents;
    using GARVIDEX.TSV.HardwareInterfaces;
    
    /// <summary>
    /// Only the balance-changed event and the CASH payment method work here; every operation throws
    /// NotSupportedException and the credit balance is always null.
    /// </summary>
    internal class PaylinkPaymentSystem : IPaymentSystem
    {
        #region Events
        /// <summary>
        /// Backing field for the cash balance changed event.
        /// </summary>
        private CashBalanceChangedHandler _cashBalanceChangedEvent;

        #endregion
        #region PaylinkPaymentSystem locks

        /// <summary>
        /// Holds the lock object that synchronizes access to the cash balance changed event.
        /// </summary>        
        private readonly object _cashBalanceChangedEventLock = new object();
        #endregion

        #region IPaymentSystem Members

        /// <summary>
        /// Event that fires when the cash balance value changes.
        /// </summary>
        public event CashBalanceChangedHandler OnCashBalanceChanged
        {
            // Custom accessors so that subscribing and unsubscribing from several threads cannot
            // lose a handler through a race on the delegate field.
            add
            {
                lock (_cashBalanceChangedEventLock)
                {
                    _cashBalanceChangedEvent += value;
                }
            }
            remove
            {
                lock (_cashBalanceChangedEventLock)
                {
                    // Removing from a null delegate would also leave it null; the check only skips
                    // that work, and an unknown handler is ignored.
                    if (_cashBalanceChangedEvent != null)
                    {
                        _cashBalanceChangedEvent -= value;
                    }
                }
            }
        }

        /// <summary>
        /// Enables the payment system so it can begin to credit money. Not supported.
        /// </summary>
        public void Enable()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Disables the payment system so it cannot credit money. Not supported.
        /// </summary>
        public void Disable()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The driving use case for this method is to perform a live credit check at the change screen during
        /// the vend cycle for card transactions. Not supported.
        /// </summary>
        /// <param name="amount">The amount that is earmarked for dispense.</param>
        /// <returns>A value indicating whether the attempt to decrement the credit balance succeeded.</returns>
        public APPROVE_FUNDS_RESULT ApproveFunds(int amount)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The driving use case for this method is to complete a cash sale. Not supported.
        /// </summary>
        /// <param name="amount">The amount whose value will be deducted from the credit balance.</param>
        /// <returns>Whether the sale was completed.</returns>
        public COMPLETE_SALE_RESULT CompleteSale(int amount)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Abandons the pending money that constitutes the credit balance. Not supported.
        /// </summary>
        public void AbandonCreditBalance()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Gets the credit balance; always null for this payment system.
        /// </summary>
        public Nullable<int> CreditBalance
        {
            // Null means the balance is unknown here, which is different from a zero balance.
            get { return null; }
        }

        /// <summary>
        /// Reports CASH even though no cash operation on this class is supported.
        /// </summary>
        public PaymentMethodEnums PaymentMethod
        {
            get { return PaymentMethodEnums.CASH; }
        }

        #endregion
    }
}
