/*
 * Prints a receipt on the Windows printer named "CUSTOM VKP80 II". IsConnected searches the local
 * printers through WMI and, when it finds that printer and it is not offline, makes it the Windows
 * default printer. PrintReceipt then prints a single-page PrintDocument to the default printer, so
 * IsConnected must succeed first for the job to reach this printer. The page handler draws from
 * three static fields, which callers fill through write-only properties before printing.
 */
using System;
using System.Text;
using System.ServiceProcess;
using System.Management;
using System.Drawing.Printing;
using System.Drawing;

namespace GARVIDEX.TSV.HardwareComponents
{
    public static class VKP80IICustomPrinter
    {
        private const string DEVICE_ID = "CUSTOM VKP80 II";
        private static StringBuilder _termsAndConditionInfo = new StringBuilder();
        private static StringBuilder _transactionInfo = new StringBuilder();
        private static Image _logo;

        public static Image Logo
        {
            set
            {
                _logo = value;
            }
        }

        public static StringBuilder TermsAndConditionsInfo
        {
            set
            {
                _termsAndConditionInfo = value;
            }
        }

        public static StringBuilder TransactionInfo
        {
            set
            {
                _transactionInfo = value;
            }
        }

        public static bool IsConnected()
        {
            bool bIsOK = false;

            // Connects to the local WMI namespace where Win32_Printer lives.
            ManagementScope scope = new ManagementScope(@"\root\cimv2");
            scope.Connect();

            ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_Printer");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);

            foreach (ManagementObject queryObj in searcher.Get())
            {
                // an online printer with the expected name becomes the default printer
                if (queryObj["Name"].ToString() == DEVICE_ID && !Convert.ToBoolean(queryObj["WorkOffline"]))
                {
                    // Making it the default matters because PrintReceipt sets no printer name and
                    // so prints to the default.
                    queryObj.InvokeMethod("SetDefaultPrinter", null, null);
                    bIsOK = true;

                    // The matched object is disposed before the break, because the dispose at the
                    // end of the loop is skipped on that path.
                    queryObj.Dispose();
                    break;
                }
                queryObj.Dispose();
            } 


            return bIsOK;
        }

        /************************************************************************/
        /* Print the receipt to VKP80II receipt printer	
        /* _logo, _transactionInfo and _termsAndConditionInfo must be set prior to calling PrintReceipt()
        /* 
        /************************************************************************/
        public static void PrintReceipt()
        {
            PrintDocument receiptPrinter = new PrintDocument();
            // With false, drawing coordinates start at the top-left of the printable area rather
            // than at the page margins.
            receiptPrinter.OriginAtMargins = false;
            receiptPrinter.PrintPage += new PrintPageEventHandler(PrintReceiptEventHandler);
            receiptPrinter.Print();
        }

        private static void PrintReceiptEventHandler(object sender, PrintPageEventArgs e)
        {
            var fontReceipt = new System.Drawing.Font("Arial", 7);
            var fontTandC = new System.Drawing.Font("Arial", 6);

            // Positions are fixed and the text is neither measured nor wrapped, so the terms
            // always start at y 270, however long the transaction text is.
            e.Graphics.DrawImage(_logo, 30, 0);
            e.Graphics.DrawString(_transactionInfo.ToString(), fontReceipt, Brushes.Black, 0, 70);
            e.Graphics.DrawString(_termsAndConditionInfo.ToString(), fontTandC, Brushes.Black, 0, 270);


        }
    }
}
