namespace GARVIDEX.TSV.BusinessLogicComponents
{
    /// <summary>
    /// VEND_PENDING is not a final result; UNKNOWN is returned as success for hardware that gives
    /// no vend feedback.
    /// </summary>
    public enum VendResultEnums
    {
        VEND_PENDING, // not final veneering state, but so we can pass this state back
        SUCCESS,
        DROP_SENSOR_FAILED,
        SHOPPING_CART_EMPTY,
        EXCEPTION,
        FUNDS_DENIED,
        UNKNOWN //Psuedo-success for hardware vends that don't support feedback.  Data is likely not accurate.
    }
}
