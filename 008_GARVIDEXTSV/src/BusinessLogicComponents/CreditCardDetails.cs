namespace GARVIDEX.TSV.BusinessLogicComponents
{
    using System;
    using System.Security.Cryptography;

    /// <summary>
    /// Container for credit card information.
    /// </summary>
    public class CreditCardDetails
    {
        /// <summary>
        /// Gets or sets the type of the card, e.g. Visa, Mastercard
        /// </summary>
        public string CardType;

        /// <summary>
        /// Gets or sets the credit card number
        /// </summary>
        public string CardNumber;

        /// <summary>
        /// Gets or sets the card holders name
        /// </summary>
        public string CardName;

        /// <summary>
        /// Gets or sets the expiration date for the credit card - in string format "MMYY".
        /// </summary>
        public string CardExpirationDate;

        /// <summary>
        /// Gets or sets a value indicating whether this card has been inserted into the card reader.
        /// </summary>
        public bool CardInserted;

        /// <summary>
        /// Gets or sets the track 1 data from the credit card.
        /// </summary>
        public string Track1;

        /// <summary>
        /// the backing store for <see cref="Track2"/>
        /// </summary>
        private string _track2;

        /// <summary>
        /// Gets or sets the track 2 data from the credit card.
        /// </summary>
        /// <value>
        /// The track2 data.
        /// </value>
        /// <remarks>
        /// The set operation has the side effect of recalculating the <see cref="Hash"/>.
        /// </remarks>
        public string Track2
        {
            // The setter goes through UpdateHash, so Hash always matches the current Track2.
            get
            {
                return this._track2;
            }

            set
            {
                this._track2 = value;
                this.UpdateHash();
            }
        }

        /// <summary>
        /// Gets or sets the track 3 data from the credit card.
        /// </summary>
        public string Track3;

        /// <summary>
        /// Gets the hash of <see cref="Track2"/> that has been calculated.
        /// </summary>
        public string Hash;

        /// <summary>
        /// a cached SHA512 hash algorithm instance
        /// </summary>
        private readonly SHA512 _hashCalculator = new SHA512Managed();

        /// <summary>
        /// Initializes a new instance of the <see cref="CreditCardDetails"/> class.
        /// </summary>
        /// <param name="copy">The instance to copy values from.</param>
        public CreditCardDetails(CreditCardDetails copy)
        {
            // The copy argument must not be null. Hash is produced by the Track2 setter, while
            // this instance gets its own SHA512 object.
            this.CardType = copy.CardType;
            this.CardNumber = copy.CardNumber;
            this.CardName = copy.CardName;
            this.CardExpirationDate = copy.CardExpirationDate;
            this.CardInserted = copy.CardInserted;
            this.Track1 = copy.Track1;
            // Copying through the Track2 property recalculates Hash for this instance instead of
            // copying the field directly.
            this.Track2 = copy.Track2;
            this.Track3 = copy.Track3;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CreditCardDetails"/> class.
        /// </summary>
        public CreditCardDetails()
        {
        }

        /// <summary>
        /// Update the <see cref="Hash"/> to reflect the value of <see cref="Track2"/>
        /// </summary>
        private void UpdateHash()
        {
            if (this.Track2 == null)
            {
                // Clearing the track also clears the hash, so an old hash cannot stay attached to
                // new data.
                this.Hash = null;
                return;
            }

            // Track text is encoded as ASCII, so any character outside ASCII becomes '?' before
            // hashing.
            byte[] trackData = System.Text.Encoding.ASCII.GetBytes(this.Track2);
            // The result is 64 hash bytes written as uppercase hex pairs separated by dashes, for
            // example "3A-F0-...".
            this.Hash = BitConverter.ToString(this._hashCalculator.ComputeHash(trackData));
        }
    }
}
