namespace GARVIDEX.TSV.BusinessLogicComponents
{
    using System;
    using GARVIDEX.TSV.DatabaseComponents;

    /// <summary>
    /// Event argument for the <see cref="BLShopperMgr.ValidationComplete"/> event.
    /// </summary>
    public class ValidationCompleteArgs : System.EventArgs
    {
        /// <summary>
        /// The type of credential that was validated.
        /// </summary>
        public ValidationType ValidationType { get; private set; }

        /// <summary>
        /// The Shopper object on which CRUD operations were performed.
        /// </summary>
        public Shopper Shopper { get; private set; }

        /// <summary>
        /// Initialize an instance of the <see cref="ValidationCompleteArgs"/> class
        /// </summary>
        /// <param name="validationType">
        /// See <see cref="ValidationType"/>.
        /// </param>
        /// <param name="shopper">
        /// A Shopper object containing information returned from CRUD operations performed on the data store.
        /// </param>
        public ValidationCompleteArgs(ValidationType validationType, Shopper shopper)
        {
            // Both values are set only here, so the args keep the same data for every handler of
            // the event.
            this.ValidationType = validationType;
            // The shopper is passed through without a null check, so it may be null when
            // validation found no record.
            this.Shopper = shopper;
        }
    }
}
