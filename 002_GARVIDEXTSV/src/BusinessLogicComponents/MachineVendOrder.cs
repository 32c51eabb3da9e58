/*
 * Vend ordering choices; None is 0 and so the type's default value.
 */
namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public enum MachineVendOrder
    {
        None = 0,
        Ascending = 1,
        Descending = 2,
    }
}
