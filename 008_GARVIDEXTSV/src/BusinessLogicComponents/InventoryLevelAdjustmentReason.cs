/*
 * Reason codes for stock level changes, from admin screen edits to automatic detection;
 * Unspecified is 0.
 */
namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public enum InventoryLevelAdjustmentReason
    {
        Unspecified,
        OldAdminGuiIncrement,
        OldAdminGuiZero,
        NewAdminGuiAddStock,
        NewAdminGuiRemoveStock,
        AutoDetected
    }
}
