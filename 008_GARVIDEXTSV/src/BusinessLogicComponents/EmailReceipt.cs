/*
 * Builds and sends receipt emails and drop-ship order emails, using the cart and settings taken
 * from a TSVMgr at construction. The two public receipt methods differ only in subject. Both go
 * through SendEmailReceipt, which puts the customer in To and the vendor in Bcc and sends a
 * plain-text body with an HTML alternate view. SendDropShipOrder writes the drop-ship items to a
 * text file and mails it as an attachment. All sending runs SendEmail on a background thread that
 * retries SMTP delivery, so the public methods return before the mail leaves and delivery failures
 * reach only the log.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;
using System.Net.Mail;

using log4net.Ext.GARVIDEX;
using log4net.Config;
using log4net;

using System.Reflection;
using System.Net.Sockets;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public class EmailReceipt 
    {
        readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly TSVMgr _tsv;
        private readonly BLShoppingCart _cart;
        private readonly BLMachineSettingsMgr _machineSettings;

        // Constructor
        public EmailReceipt(TSVMgr tsv)
        {
            XmlConfigurator.Configure(); // Only needed for unit tests in VS; for normal use, app.exe.config takes care of it.
            _tsv = tsv;
            // If TSVMgr later exposes a different cart or settings object, this instance keeps
            // using the ones captured here.
            _cart = tsv.ShoppingCart;
            _machineSettings = tsv.MachineSettings;
        }

        #region Email Receipts Helper Methods

        /// <summary>
        /// A null argument falls back to the VendorEmailReceiptTo setting. A null or empty result
        /// then falls back to the CouponRequestEmailAddress custom setting, which has a built-in
        /// default. SendEmailReceipt calls this only with a non-blank address, so there it is
        /// returned unchanged.
        /// </summary>
        private string GetVendorEmailAddress(string vendorEmail = null)
        {
            if (vendorEmail == null) // No override was specified, so default to the machine setting
                vendorEmail = DatabaseComponents.MachineSettingsMgr.VendorEmailReceiptTo;

            // If no vendor email address is defined, then look for the old (wrong) location for where a machine-specific override would be configured
            if (!string.IsNullOrEmpty(vendorEmail))
                return vendorEmail;
            else
                return DatabaseComponents.CustomMachineSettingsMgr.FetchCustomMachineSettingByKey("CouponRequestEmailAddress", "coupons@vendor-mail.example"); 
        }

        private void ReceiptBody(out string plainText, out string htmlText)
        {
            string defaultTemplate = DatabaseComponents.CustomMachineSettingsMgr.FetchCustomMachineSettingByKey("receiptEmailTemplate", "<pre>%RECEIPT_CONTENT%</pre>");
            
            var sb = new StringBuilder();
            sb.AppendLine(string.Format("Email Receipt from machine: {0}", _machineSettings.MachineSerialNumber));
            // TransactionNumber is nullable. The line is left out when it is null, -1 or 0.
            if (_cart.TransactionNumber != null && _cart.TransactionNumber != -1 && _cart.TransactionNumber != 0)
                sb.AppendLine(string.Format("Transaction Number: {0}", _cart.TransactionNumber));
            sb.AppendLine(string.Format("Purchase Date/Time: {0}", DateTime.Now));
            // Unlike the printed receipt, this lists every cart item, whatever its vend result.
            foreach (var product in _cart.Items)
            {
                sb.AppendLine(string.Format("Product:{0} Price:{1:C}", product.ProductName, product.Price));
            }

            if (_cart.ShippingAmount != 0) 
                sb.AppendLine(string.Format("Shipping Fee {0:C}", _cart.ShippingAmount));

            sb.AppendLine(string.Format("Subtotal {0:C}", _cart.NetSubTotalPrice));
            sb.AppendLine(string.Format("Discount {0:C}", _cart.NetDiscount));
            sb.AppendLine(string.Format("Sales Tax {0:C}", _cart.NetSalesTaxAmount));
            sb.AppendLine(string.Format("Total {0:C}", _cart.NetTotalPrice));
            plainText = sb.ToString();
            string template = _machineSettings.EmailReceiptTemplate;
            // With no machine template, the plain text is put into the custom-setting or default
            // template at its %RECEIPT_CONTENT% placeholder. A named template is rendered by
            // EmailReceiptFactory, which throws NotSupportedException for any name other than
            // TelnotoEmailReceipt. That exception reaches the catch in the public caller and
            // nothing is sent.
            htmlText = string.IsNullOrEmpty(template) ? defaultTemplate.Replace("%RECEIPT_CONTENT%", plainText) : EmailReceiptFactory.RunReceiptTemplate(_tsv, template);
        }

        private void SendEmailReceipt(string emailTo, string subject)
        {
            string vendorEmail = DatabaseComponents.MachineSettingsMgr.VendorEmailReceiptTo;

#pragma warning disable 665
            // Whitespace-only addresses count as absent. With neither a vendor nor a customer
            // address, no message is built or sent.
            if ((vendorEmail == null || vendorEmail.Trim().Length == 0) &&
                (emailTo == null || emailTo.Trim().Length == 0))
            {
                _log.Info("Skipping email receipt to vendor (not configured) and customer (not requested)");
                return;
            }
#pragma warning restore 665

            var message = new MailMessage();
            if (emailTo != null && emailTo.Trim().Length != 0)
            {
                message.To.Add(emailTo);
            }
            if (vendorEmail != null && vendorEmail.Trim().Length != 0)
            {
                message.Bcc.Add(GetVendorEmailAddress(vendorEmail));
            }

            string plainText, htmlText;
            ReceiptBody(out plainText, out htmlText);

            message.Subject = subject;
            message.From = new MailAddress(DatabaseComponents.MachineSettingsMgr.EmailReceiptFromAddress);
            message.Body = plainText;
            message.IsBodyHtml = false;
            // The main body is plain text. The HTML copy is added as an alternate view, so clients
            // that render HTML can show it instead.
            message.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(htmlText, null, "text/html"));

            // Returns as soon as the thread starts, so the next log line runs before delivery is
            // attempted.
            SendEmailBackground(message);
            _log.Info(message.ToString());
        }

        #endregion
        #region Email Receipts
        public void EmailReceiptFromMachine()
        {
            string emailTo = _cart.ReceiptEmailAddress;

            _log.Info("EmailReceiptFromMachine(" + emailTo + ")");

            try
            {
                SendEmailReceipt(emailTo, "Purchase Receipt");
            }
            catch (Exception e)
            {
                _log.Error("Caught Exception in EmailReceiptFromMachine", e);
            }
        }

        public void EmailVendFailureReceiptFromMachine()
        {
            string emailTo = _cart.ReceiptEmailAddress;

            _log.Info("EmailVendFailureReceiptFromMachine(" + emailTo + ")");

            try
            {
                SendEmailReceipt(emailTo, "Purchase (VEND FAILURE) Receipt");
            }
            catch (Exception e)
            {
                _log.Error("Caught Exception in EmailVendFailureReceiptFromMachine: ", e);
            }
        }
        #endregion
        #region Drop Ship Orders

        public void SendDropShipOrder()
        {
            try
            {
                _log.Info("SendDropShipOrder()");

                // The file name is order_, then two-digit month and day, the year, an underscore,
                // and two-digit hour, minute and second of local time. DateTime.Now is read
                // separately for each part.
                string filename = string.Format
                    ("c:\\garvidex inc\\tsv\\orders\\order_{0:00}{1:00}{2}_{3:00}{4:00}{5:00}.txt", DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Year, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second);

                var sb = new StringBuilder();

                // DropShipInfo holds pipe-separated shipping fields, and each field becomes its
                // own line in the order file. A null DropShipInfo throws here and is logged by the
                // catch below.
                string[] shipInfo = _cart.DropShipInfo.Split(Convert.ToChar("|"));

                sb.AppendLine(string.Format("Machine order from Machine: {0}", _machineSettings.MachineSerialNumber));
                sb.AppendLine(string.Format("Order Date/Time: {0}", DateTime.Now));

                foreach (string s in shipInfo)
                {
                    sb.AppendLine(string.Format("{0}", s));
                }

                sb.AppendLine();

                // Only DROP_SHIP items go into the order. Prices here are written unformatted,
                // unlike the currency-formatted email receipt.
                foreach (var product in _cart.Items.Where(prod => prod.ShoppingCartItemType.Equals(ShoppingCartItemTypes.DROP_SHIP)))
                    sb.AppendLine(string.Format("Product:{0} Price:{1}", product.ProductName, product.Price));

                sb.AppendLine(string.Format("ShippingFee:{0}", _cart.ShippingAmount));
                
                using (var file = new StreamWriter(filename))
                    file.Write(sb.ToString());
                
                string emailFrom = DatabaseComponents.MachineSettingsMgr.EmailReceiptFromAddress;
                var message = new MailMessage();
                message.To.Add(DatabaseComponents.MachineSettingsMgr.DropShipOrderEmailAddress);
                message.Bcc.Add("helpdesk@vendor-mail.example");
                message.Subject = "Machine Order";
                message.From = new MailAddress(emailFrom);
                message.Body = "";
                message.Attachments.Add(new Attachment(filename));

                SendEmailBackground(message);
                    
                
            }

            catch (Exception e)
            {
                _log.Error("Caught Exception in SendDropShipOrder[" + e.Message + "]", e);
            }
        }                
        
        #endregion

        // Send email background
        void SendEmailBackground(MailMessage message)
        {
            // Exceptions are caught inside the thread because an unhandled exception on a thread
            // ends the process.
            System.Threading.ThreadStart emailThreadRef = delegate
            {
                try { SendEmail(message); }
                catch (Exception ex) { _log.Error("Failed to send email", ex); }
            };

            var t = new System.Threading.Thread(emailThreadRef)
                        {
                            IsBackground = true,
                        };
            
            // Apartment state must be set before Start; setting it afterwards throws.
            t.SetApartmentState(System.Threading.ApartmentState.STA);
            t.Start(); 
        }

        void SendEmail(MailMessage message)
        {
            _log.Debug("EmailReceipt::SendEmail()");

            var smtpPassword = "**************************************"; // This is a fake (obvious) one in case we log it below.
            // The logged password is a prefix of the fixed string above. Its length matches the
            // real password, capped at that string's length, so the log shows the password's
            // length but not its text.
            _log.DebugFormat("SendEmail(smtpServer: {0} smtpUser: {1} smtpPassword: {2} smtpEnableSsl: {3} smtpRetries: {4} from: {5} port: {6}",
                _machineSettings.SmtpServer, _machineSettings.SmtpUser, smtpPassword.Substring(0, Math.Min(_machineSettings.SmtpPassword.Length, smtpPassword.Length)), 
                _machineSettings.SmtpEnableSsl, _machineSettings.SmtpRetries, message.From.Address, _machineSettings.SmtpPort);

            string clientDomain = "mailclient.example";
            var client = new SmtpClientEx(_machineSettings.SmtpServer, clientDomain)
            {
                Credentials = new NetworkCredential(_machineSettings.SmtpUser, _machineSettings.SmtpPassword),
                Timeout = 10000, // 10sec
                EnableSsl = _machineSettings.SmtpEnableSsl,
                Port = _machineSettings.SmtpPort,
            };

            // SmtpRetries is the total number of attempts, not extra retries; 0 or less sends
            // nothing and logs nothing about it. With 3 attempts, the worst case is three
            // 10-second timeouts plus two 3-second pauses, about 36 seconds.
            int maxTries = _machineSettings.SmtpRetries;
            for (int i = 0; i < maxTries; i++)
            {
                if (i > 0)
                    System.Threading.Thread.Sleep(3000);
                try
                {
                    _log.Debug("To  : " + string.Join(",", message.To.Select(s => s.Address).ToArray()));
                    _log.Debug("Bcc : " + string.Join(",", message.Bcc.Select(s => s.Address).ToArray()));
                    _log.Debug("From: " + message.From.Address);
                    _log.Debug("Subj: " + message.Subject);
                    _log.Debug("Body: " + message.Body);
                    client.Send(message);
                    _log.Info("Email successfully transmitted.");
                    // The first success ends the loop. After the last failure the method returns
                    // quietly, with each failure already logged.
                    return;
                }
                catch (Exception e)
                {
                    _log.Error("Sending message failed (" + message + ")", e);
                }
            }
        }
    }
}
