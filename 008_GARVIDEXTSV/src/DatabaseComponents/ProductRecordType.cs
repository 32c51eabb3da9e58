
/*
 * Product record kinds numbered from zero. Four of them share names with DropShipType values, but
 * their numbers differ.
 */
namespace GARVIDEX.TSV.DatabaseComponents
{
    public enum ProductRecordType
    {
        PRODUCT_RECORD,
        PRODUCT_GROUP_RECORD,
        DROP_SHIP_ONLY_PRODUCT_RECORD,
        DROP_SHIP_ALLOWED_PRODUCT_RECORD,
        BROWSE_ONLY_PRODUCT_RECORD,
        ENTITLEMENT_PRODUCT_RECORD

    }
}
