/*
 * Prints a receipt for a cart, with the receipt manager passed in.
 */
namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public interface IPrintReceipt
    {
        void PrintReceipt(BLReceiptMgr mgr, BLShoppingCart cart);
    }
}
