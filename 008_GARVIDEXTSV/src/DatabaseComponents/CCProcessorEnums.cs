/*
 * Card processor choice; the explicit values 0 to 3 keep each number fixed even if the members are
 * reordered.
 */
namespace GARVIDEX.TSV.DatabaseComponents
{
    public enum CCProcessorEnums
    {
        MERITUS = 0,
        TENDER_RETAIL = 1,
        TRANSFIRST = 2,
        PAYFLOW = 3,
    }
}
