/*
 * Cart line kinds, ranging from group headers and items to drop-ship, specials and service lines.
 */
namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public enum ShoppingCartItemTypes
    {
        GROUP_HEADER,
        DEPRECATED_GROUP_ITEM,
        ITEM,
        DROP_SHIP,
        SPECIALS_ITEM,
        SERVICE
    }
}
