namespace GARVIDEX.TSV.DatabaseComponents
{
    //DB TINYINT is 1 byte 
    public enum DropShipType
    {
        /// <summary>
        /// The values are stored in a one-byte database column, so any new member must stay within
        /// 0 to 255.
        /// </summary>
        UNSPECIFIED = 0, //used in BL cart total; DS items ignored in sales total
        /// <summary>
        /// Stored values follow declaration order from 0, so new members go at the end.
        /// </summary>
        DROP_SHIP_ALLOWED, //further refined by user id
        DROP_SHIP_ONLY,
        BROWSE_ONLY,
        ENTITLEMENT
    }

    /// <summary>
    /// Product validation result enumeration
    /// </summary>
    public enum ProductValidationResultEnums
    {
        UNKNOWN,
        AVAILABLE,
        OUT_OF_STOCK,
        INVALID_PRODUCT,
        SHOPPING_CART_MAX_ITEM_COUNT_EXCEEDED,
        SHOPPING_CART_MAX_VALUE_EXCEEDED,
        ItemNotAvailable,
    }
}
