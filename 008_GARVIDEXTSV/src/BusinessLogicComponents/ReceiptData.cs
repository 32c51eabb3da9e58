using System.CodeDom.Compiler;
using System.Data;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
    /// <summary>
    /// The data set a printed receipt is filled from: one SummaryData row and one Items row per item.
    /// </summary>
    [GeneratedCode("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
    public partial class ReceiptData : DataSet
    {
        public ReceiptData()
        {
            DataSetName = "ReceiptData";
            DataTable summary = Tables.Add("SummaryData");
            foreach (string name in new[] { "SalesTaxAmount", "SalesTaxRate", "TotalPrice", "SubtotalPrice", "CashInserted", "Discount", "Shipping", "Change", "Recycling" })
                summary.Columns.Add(name, typeof(decimal));
            summary.Columns.Add("SalesTransactionID", typeof(int));
            foreach (string name in new[] { "MachineSerialNumber", "CardType", "CardNo", "ApprovalNo" })
                summary.Columns.Add(name, typeof(string));

            DataTable items = Tables.Add("Items");
            foreach (string name in new[] { "SKU", "ProductName", "SerialNumber" })
                items.Columns.Add(name, typeof(string));
            items.Columns.Add("Price", typeof(decimal));
        }
    }
}
