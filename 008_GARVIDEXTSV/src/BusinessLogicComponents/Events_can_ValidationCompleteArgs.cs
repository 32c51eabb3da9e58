using System;
using GARVIDEX.TSV.DatabaseComponents;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
    /// <summary>
    /// Defines ValidationComplete delegate
    /// </summary>
    /// <param name="instance">Calling object</param>
    /// <param name="eventArgs">Arguments</param>
    public delegate void ValidationCompleteDelegate(object instance, ValidationCompleteArgs eventArgs);

    /// <summary>
    /// ValidationCompleteArgs 
    /// </summary>
    [Serializable]
    public class ValidationCompleteArgs : EventArgs
    {
        /// <summary>
        /// ValidationCompleteArgs constructor
        /// </summary> 
        /// <param name="validationResult">id and validation</param>
        /// <param name="shopper">Shopper details</param>
        public ValidationCompleteArgs(ShopperValidationResult validationResult, Shopper shopper)
        {
            // Both values are set once here and can only be read after that.
            Shopper = shopper;
            ValidationResult = validationResult;
        }

        public Shopper Shopper { get; }

        public ShopperValidationResult ValidationResult { get; }
    }
}
