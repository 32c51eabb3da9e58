namespace GARVIDEX.TSV.DatabaseComponents
{
    /// <summary>
    /// Result of checking a coil against the current machine.
    /// </summary>
    public enum CoilValidationResultEnums
    {
        UNKNOWN,
        AVAILABLE,
        OUT_OF_STOCK,
        INVALID_COIL
    }

    /// <summary>
    /// Manages actions related to inventory products and counts
    /// </summary>
    public interface ICoilMgr
    {
        /// <summary>
        /// Validates a coil agains the current machine and returns
        /// if the coil has any inventory and is valid
        /// </summary> 
        CoilValidationResult ValidateCoil(string coil);

    }
}
