/*
 * Stock change reasons; the members after Unspecified take 1 to 5 implicitly, so inserting a
 * member renumbers the later ones.
 */
namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public enum InventoryLevelAdjustmentReason
    {
        Unspecified = 0,
        OldAdminGuiIncrement,
        OldAdminGuiZero,
        NewAdminGuiAddStock,
        NewAdminGuiRemoveStock,
        AutoDetected,
    }
}
