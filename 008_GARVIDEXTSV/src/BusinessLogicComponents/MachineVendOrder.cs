/*
 * Vend ordering choice: None (0), Ascending (1) or Descending (2).
 */
namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public enum MachineVendOrder
    {
        None,
        Ascending,
        Descending
    }
}
