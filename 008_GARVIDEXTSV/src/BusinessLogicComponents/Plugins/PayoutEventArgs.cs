namespace GARVIDEX.TSV.BusinessLogicComponents
{
    using System;

    /// <summary>
    /// Event arguments for the payout events.
    /// </summary>
    public class PayoutEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the event associated with this object.
        /// </summary>
        public PayoutEvent EventType
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the exception message if an exception occurred.
        /// </summary>
        public string ExceptionMessage
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the amount that is still unpaid.
        /// </summary>
        public int UnpaidBalance
        {
            get;
            private set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PayoutEventArgs"/> class.
        /// </summary>
        /// <param name="payoutEvent">The payout event.</param>
        /// <param name="exceptionMessage">The exception message.</param>
        /// <param name="unpaidBalance">The unpaid balance.</param>
        public PayoutEventArgs(PayoutEvent payoutEvent, string exceptionMessage, int unpaidBalance)
        {
            // All three values are fixed at construction, and handlers can only read them.
            EventType = payoutEvent;
            ExceptionMessage = exceptionMessage;
            UnpaidBalance = unpaidBalance;
        }
    }
}
