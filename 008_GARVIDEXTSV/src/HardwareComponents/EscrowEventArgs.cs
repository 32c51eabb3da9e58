namespace GARVIDEX.TSV.HardwareComponents
{
    /// <summary>
    /// Carries the values of one cash insertion. It cannot be changed after construction, because
    /// all setters are private.
    /// </summary>
    public class EscrowEventArgs
    {
        /// <summary>
        /// Event fired when money is inserted into a cash acceptor 
        /// </summary>
        /// <param name="bal">The new balance</param>
        /// <param name="ins">The amount inserted as a result of this event</param>
        /// <param name="bill">If true, a bill was inserted; otherwise it was coin</param>
        public EscrowEventArgs(int bal, int ins, bool bill)
        {
            // The balance already includes the inserted amount. The amount and the balance use the
            // same units.
            this.Balance = bal;
            this.AmountInserted = ins;
            this.IsBill = bill;
        }

        /// <summary>
        /// Retrieves the new balance, as a result of the event
        /// </summary>
        public int Balance { get; private set; }
        /// <summary>
        /// Gets the amount of money inserted 
        /// </summary>
        public int AmountInserted { get; private set; }
        /// <summary>
        /// If true, bill inserted; otherwise a coin was inserted
        /// </summary>
        public bool IsBill { get; private set; }
    }
}
