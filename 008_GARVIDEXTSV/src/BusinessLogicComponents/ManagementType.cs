/*
 * Whether a machine is managed Automatic (0) or Unmanaged (1).
 */
namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public enum ManagementType
    {
        Automatic,
        Unmanaged
    }
}
