/*
 * Management modes; Automatic, value 0, is the type's default value.
 */
namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public enum ManagementType
    {
        Automatic = 0,
        Unmanaged = 1,
    }
}
