/*
 * Receipt printing that ignores its manager and cart, printing nothing.
 */
namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public class StubPrintReceipt : IPrintReceipt
    {
        public void PrintReceipt(BLReceiptMgr mgr, BLShoppingCart cart)
        {
        }
    }
}
