/*
 * Prints a paper receipt for a finished cart through Crystal Reports. PrintReceipt fills a
 * ReceiptData dataset with one summary row of totals and payment details. It adds one item row for
 * each product whose vend result is SUCCESS or UNKNOWN. It then picks a cash or card report
 * template and prints to the configured receipt printer, raising printer Enabled and Disabled
 * events on the receipt manager around the print. PrintReceipt keeps the item table in the _items
 * field, so AddReceiptItem works only after PrintReceipt has set it.
 */
using System;
using System.Linq;
using log4net.Ext.GARVIDEX;
using log4net.Config;
using System.Data;
using System.Reflection;

//
//  ABSTRACT: Classes that handle the administration of the various receipt media.
//

namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public class CrystalReceipt : IPrintReceipt
    {
        private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // Constructor.
        public CrystalReceipt()
        {
            XmlConfigurator.Configure(); // Only needed for unit tests in VS; for normal use, app.exe.config takes care of it.

        }

        public void PrintReceipt(BLReceiptMgr mgr, BLShoppingCart cart)
        {
            try
            {
                _log.Info("PrintReceipt()");

                ReceiptData receipt = new ReceiptData();
                DataTable summaryData = receipt.Tables["SummaryData"];
                DataRow summaryRow = summaryData.NewRow();
                
                //Build a summary row for the summaryData table to pass to Crystal Reports.
                summaryRow["SalesTaxAmount"] = cart.NetSalesTaxAmount;
                summaryRow["SalesTaxRate"] = cart.SalesTaxRate;
                summaryRow["TotalPrice"] = cart.NetTotalPrice;
                summaryRow["SubtotalPrice"] = cart.NetSubTotalPrice;

                summaryRow["CashInserted"] = cart.CashBalance;
                summaryRow["Discount"] = cart.NetDiscount;
                summaryRow["Shipping"] = cart.ShippingAmount;
                // Change is cash inserted minus the net total. For example, 20.00 inserted for a
                // 17.50 total gives 2.50. It is written for every payment method, not just cash.
                summaryRow["Change"] = cart.CashBalance - cart.NetTotalPrice;
                // A cart with no e-waste surcharge object prints a recycling amount of 0 instead
                // of dereferencing null.
                summaryRow["Recycling"] = cart.EWasteSurcharge == null ? (decimal)0 : cart.EWasteSurcharge.Amount;
                summaryRow["SalesTransactionID"] = cart.TransactionNumber;
                summaryRow["MachineSerialNumber"] = DatabaseComponents.MachineSettingsMgr.MachineSerialNumber;

                // Card fields come from the parent manager's credit card state only for credit and
                // debit sales. Every other payment method gets "Unknown" in all three columns.
                if (cart.PaymentMethod == PaymentMethodEnums.CREDIT_CARD || cart.PaymentMethod == PaymentMethodEnums.DEBIT_CARD)
                {
                    summaryRow["CardType"] = mgr.Parent.CreditCard.CcDetails.CardType;
                    summaryRow["CardNo"] = FormatCCNumberForDisplay(mgr.Parent.CreditCard.CcDetails.CardNumber);
                    summaryRow["ApprovalNo"] = mgr.Parent.CreditCard.ApprovalCode;
                }
                else //cash sale.
                {
                    summaryRow["CardType"] = "Unknown";
                    summaryRow["CardNo"] = "Unknown";
                    summaryRow["ApprovalNo"] = "Unknown";
                }

                summaryData.Rows.Add(summaryRow);

                // Items data-table, which contains all items in the cart (see PrintReceipt, and AddReceiptItem below)
                _items = receipt.Tables["Items"];

                // Just add all the successfully vended items, and vend failures that we thought succeeded, for the receipt
                foreach (var product in cart.Items.Where(prod => prod.VendResult == VendResultEnums.SUCCESS || prod.VendResult == VendResultEnums.UNKNOWN))
                    _items.Rows.Add(AddReceiptItem(product.Sku, product.ProductName, product.SerialNumber, product.Price));

                // Only CASH selects the cash template. Every other method, including debit and
                // methods that took the "Unknown" branch above, uses the credit card template.
                string receiptTemplate = (cart.PaymentMethod == PaymentMethodEnums.CASH) ? DatabaseComponents.MachineSettingsMgr.ReceiptPathCash : DatabaseComponents.MachineSettingsMgr.ReceiptPathCreditCard;

                _log.Info("Using Receipt Template: " + receiptTemplate);

                //stop server from timing-out and markin machine UNRESPONSIVE
                try
                {
                    // Each event is raised in its own try, so a listener failure is logged without
                    // stopping the print.
                    mgr.OnReceiptPrintingEvent(new DeviceEnableEventArgs(DeviceType.Printer, DeviceEnableState.Enabled));
                }
               catch(Exception ecep)
                {
                    _log.Error("Exception while generating printer enable event", ecep);
                }

                using (CrystalDecisions.CrystalReports.Engine.ReportDocument report = new CrystalDecisions.CrystalReports.Engine.ReportDocument())
                {
                    report.Load(receiptTemplate);
                    report.SetDataSource(receipt);
                    report.PrintOptions.PrinterName = DatabaseComponents.MachineSettingsMgr.ReceiptPrinterName;
                    // Prints one collated copy. A start and end page of 0 asks Crystal Reports for
                    // all pages.
                    report.PrintToPrinter(1, true, 0, 0);
                    report.Close();
                }

                // Blocks the calling thread for a fixed 4 seconds before the Disabled event is
                // raised.
                System.Threading.Thread.Sleep(4000); //wait maximum 4 seconds for printing to complete
                
                try
                {
                    mgr.OnReceiptPrintingEvent(new DeviceEnableEventArgs(DeviceType.Printer, DeviceEnableState.Disabled));
                }
                catch (Exception ecep)
                {
                    _log.Error("Exception while generating printer disable event", ecep);
                }
            }
            catch (Exception e)
            {
                // Any failure above is logged and swallowed, so callers never see it. If the
                // failure happens after the Enabled event, the Disabled event is not raised.
                _log.Error("Caught Exception in PrintReceipt[" + e.Message + "]", e);
            }
        }

        /// <summary>
        /// Builds the row but does not add it; the caller adds it to _items. _items must already
        /// hold the Items table, which PrintReceipt assigns before its item loop.
        /// </summary>
        private DataRow AddReceiptItem(string sku, string productName, string serialNumber, decimal price)
        {
            DataRow row = _items.NewRow();

            row["SKU"] = sku;
            row["ProductName"] = productName;
            row["SerialNumber"] = serialNumber;
            row["Price"] = price;

            return row;
        }

         private string FormatCCNumberForDisplay(string ccNumber)
        {
            // Masks all but the last four characters, so "1234567812345678" becomes
            // "XXXXXXXXXXXX5678". Input shorter than four characters throws, and PrintReceipt's
            // outer catch logs it.
            string nums = new string('X', ccNumber.Length - 4);
            nums += ccNumber.Substring(ccNumber.Length - 4, 4);
            return nums;
        }

        /// <summary>
        /// Items table of the receipt being built. PrintReceipt sets it and AddReceiptItem reads
        /// it.
        /// </summary>
        private DataTable _items;
    }
}
