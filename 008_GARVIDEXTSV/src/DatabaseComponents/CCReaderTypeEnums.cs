/*
 * Internal card reader models numbered 0 to 6 in declared order, so reordering the members changes
 * their values.
 */
namespace GARVIDEX.TSV.DatabaseComponents
{
    internal enum CCReaderTypeEnums
    {
        MAGTEK_INSERT,
        MAGTEK_SWIPE,
        MAGTEK_INSERT_HID,
        TENDER_RETAIL_API,
        MAGTEK_STRIPE_PIC,
        MAGTEK_I320,
        MAGTEK_DYNAMAG
    }
}
