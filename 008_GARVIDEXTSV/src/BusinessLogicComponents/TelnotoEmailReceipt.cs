namespace GARVIDEX.TSV.BusinessLogicComponents {
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using GARVIDEX.TSV.DatabaseComponents;
    /// <summary>
    /// Class to produce the receipt email to send to a customer.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.TextTemplating", "10.0.0.0")]
    public class TelnotoEmailReceipt : TelnotoEmailReceiptBase
    {
        private readonly BLShoppingCart _cart;
        private readonly BLMachineSettingsMgr _ms;
        private readonly BLCustomMachineSettingsMgr _cms;
        private ToStringInstanceHelper toStringHelperField = new ToStringInstanceHelper();

        public TelnotoEmailReceipt(BLShoppingCart cart, BLMachineSettingsMgr ms, BLCustomMachineSettingsMgr cms)
        {
            _cart = cart;
            _ms = ms;
            _cms = cms;
        }

        /// <summary>
        /// Helper that converts values to text using the invariant culture.
        /// </summary>
        public ToStringInstanceHelper ToStringHelper
        {
            get { return toStringHelperField; }
        }

        private void WriteValue(object value)
        {
            Write(WebUtility.HtmlEncode(ToStringHelper.ToStringWithCulture(value)));
        }

        /// <summary>
        /// Produces the HTML body of the receipt email.
        /// </summary>
        public virtual string TransformText()
        {
            GenerationEnvironment = null;

            Write("<html lang=\"en\" xml:lang=\"en\" xmlns=\"http://www.w3.org/1999/xhtml\"><head>\r\n" +
                  "\r\n" +
                  "<title>Receipt</title>\r\n" +
                  "</head>\r\n" +
                  "<body><div style=\"padding-left:16px;padding-right:16px;\">\r\n" +
                  "      <div style=\"margin-bottom:15px;\">\r\n" +
                  "         <img src=\"https://images.microstore.example/email_template/TelnotoEmail_AppZoneReceipt_V1_banner.png\" style=\"min-height:30px;margin-top:13px;margin-bottom:13px;\">\r\n" +
                  "      </div>\r\n" +
                  "      <div style=\"width:520px;\">\r\n" +
                  "         <div style=\"min-height:27px;padding-left:19px;padding-right:19px;padding-top:5px;\">\r\n" +
                  "            <div style=\"border-bottom:1px solid #ededed;color:#555555;font-size:16px;padding-bottom:6px;\">\r\n" +
                  "               TELNOTO MICROSTORE ORDER\r\n" +
                  "            </div>\r\n" +
                  "         </div>\r\n" +
                  "         <div style=\"padding-left:19px;padding-right:19px;padding-top:5px;\">\r\n" +
                  "            <div style=\"color:#ee3524;padding-top:18px;padding-bottom:12px;font-size:30px;\">\r\n" +
                  "               THANK YOU\r\n" +
                  "            </div>\r\n" +
                  "            <div style=\"padding-bottom:18px; font-size:14px;\">\r\n" +
                  "               THANK YOU FOR ORDERING FROM TELNOTO. YOU CAN FIND DETAILED INFORMATION ABOUT YOUR ORDER BELOW.\r\n" +
                  "            </div>\r\n" +
                  "            <div style=\"padding-bottom:24px; font-size:14px;\">\r\n" +
                  "               ORDER NUMBER: ");

            int? transactionNumber = _cart.TransactionNumber;
            string transactionText = transactionNumber.HasValue && transactionNumber.Value >= 0
                ? transactionNumber.ToString()
                : "NA";
            WriteValue(_ms.MachineSerialNumber + "-" + transactionText);

            Write("\r\n" +
                  "            </div>\r\n" +
                  "            <div style=\"padding-bottom:12px;\">\r\n" +
                  "               Order Date: ");
            WriteValue(DateTime.Now);

            Write("\r\n" +
                  "            </div>\r\n" +
                  "         </div>\r\n" +
                  "         <div style=\"color:white;background-color:#dddddd;padding-top:5px;padding-bottom:5px; padding-left:16px;\">\r\n" +
                  "            ORDER SUMMARY\r\n" +
                  "         </div>\r\n" +
                  "         <div style=\"margin-left:16px; padding:10px;\">\r\n" +
                  "            <div style=\"float:left;width:50%;vertical-align:top\">\r\n" +
                  "\t\t\t");

            if (_cart.HasDropShipItems)
            {
                var ship = _cart.ShipOrder;
                const string lineBreak = "<br>\r\n\t\t\t\t\t";

                Write("               <div style=\"font-weight:bold\">\r\n" +
                      "                  Billing Information\r\n" +
                      "               </div>\r\n" +
                      "               <div>\r\n" +
                      "                  <p>\r\n" +
                      "\t\t\t\t\t");
                WriteValue(ship.Name.Trim().ToUpper());
                Write(lineBreak);
                WriteValue(ship.Address1.Trim().ToUpper());
                Write(lineBreak);
                WriteValue((ship.Address2 ?? "").Trim().ToUpper());
                Write(lineBreak);
                WriteValue(ship.City.Trim().ToUpper());
                Write(", ");
                WriteValue(ship.State);
                Write(" ");
                WriteValue(ship.Zip);
                Write("<br>US<br>\r\n" +
                      "\t\t\t\t\t<a href=\"tel:");
                WriteValue(ship.Phone);
                Write("\" value=\"");
                WriteValue(ship.Phone);
                Write("\" target=\"_blank\">");
                WriteValue(ship.Phone);
                Write("</a><br></p>\r\n" +
                      "               </div>\r\n" +
                      "\t\t\t");
            }

            Write("            </div>\r\n" +
                  "            \r\n" +
                  "            <div style=\"clear:both\"></div>\r\n" +
                  "         </div>\r\n" +
                  "         <div style=\"color:white;background-color:#dddddd;padding-top:5px;padding-bottom:5px; padding-left:16px;\">\r\n" +
                  "            ITEMS PURCHASED\r\n" +
                  "         </div>\r\n" +
                  "         <div style=\"padding-top:20px;margin-left:16px; margin-right:18px;\">\r\n" +
                  "            <div style=\"font-weight:bold; padding-bottom:6px;\">\r\n" +
                  "               <div style=\"float:left;width:170px;\">Description</div>\r\n" +
                  "               <div style=\"float:left;width:110px;\">Kiosk</div>\r\n" +
                  "               <div style=\"float:left;width:80px;\">Type</div>\r\n" +
                  "               <div style=\"float:left;width:60px;\">Quantity</div>\r\n" +
                  "               <div style=\"float:right\">Amount</div>\r\n" +
                  "               <div style=\"clear:both\"></div>\r\n" +
                  "            </div>            \r\n" +
                  "         </div>\r\n" +
                  "         \r\n" +
                  "      \r\n" +
                  "      <div style=\"min-height:1px; border-bottom:2px solid #a6a6a6\"></div>\r\n" +
                  "      \r\n" +
                  "\r\n" +
                  "\t  ");

            foreach (ProductRecord item in _cart.Items)
            {
                bool isDropShip = item.ShoppingCartItemType == ShoppingCartItemTypes.DROP_SHIP;
                bool charged = isDropShip || item.VendResult == VendResultEnums.SUCCESS;
                string status = isDropShip ? "SHIPPED" : charged ? "VENDED" : "FAILED";
                decimal price = charged ? item.Price : 0.00m;

                Write("      \r\n" +
                      "            <div style=\"padding-top:10px;padding-bottom:10px\">\r\n" +
                      "               <div style=\"float:left\">\r\n" +
                      "                  <div style=\"float:left;width:170px\">");
                WriteValue(item.ProductName);
                Write("</div>\r\n" +
                      "            </div>\r\n" +
                      "            <div style=\"float:left;width:110px;min-height:1px\">");
                WriteValue(_ms.MachineSerialNumber);
                Write("</div>\r\n" +
                      "            <div style=\"float:left;width:80px\">");
                WriteValue(status);
                Write("</div>\r\n" +
                      "            \r\n" +
                      "            <div style=\"text-align:center;float:left;width:60px\">1</div>\r\n" +
                      "            \r\n" +
                      "            \r\n" +
                      "            <div style=\"float:right;padding-right:10px\">");
                WriteValue(string.Format("{0:C}", price));
                Write("</div>\r\n" +
                      "            \r\n" +
                      "            <div style=\"clear:both\"></div>\r\n" +
                      "         </div>\r\n" +
                      "         \r\n" +
                      "      \r\n" +
                      "\t\t <div style=\"min-height:1px;border-bottom:2px solid #a6a6a6\"></div>\r\n" +
                      "      ");
            }

            Write("      \r\n" +
                  "      <div>\r\n" +
                  "         <div style=\"float:right;width:160px\">\r\n" +
                  "\t     ");

            WriteDollar("Subtotal", _cart.NetSubTotalPrice);
            WriteDollar("Tax", _cart.NetSalesTaxAmount);
            WriteDollar("Shipping Fee", _cart.ShippingAmount);
            Surcharge recycling = _cart.EWasteSurcharge;
            if (recycling != null)
                WriteDollar("Recycling Fee", recycling.Amount);
            WriteDollar("Discount", _cart.NetDiscount);
            WriteDollar("Total", _cart.NetTotalPrice);

            Write("         </div>\r\n" +
                  "         <div style=\"clear:both\"></div>\r\n" +
                  "      </div>\r\n" +
                  "      <div style=\"width:520px;min-height:110px;background-color:#f2f2f2;margin-top:15px;padding-bottom:15px\">\r\n" +
                  "         <div style=\"padding:24px 30px 10px;color:#808080;font-size:10px\">\r\n" +
                  "            If you believe you have received this message in error, please send an email to <a href=\"mailto:support@microstore.example\" style=\"color:#808080\" target=\"_blank\"><span style=\"color:#808080\">support@microstore.example</span></a>.\r\n" +
                  "            This email is automatically generated. Replies to this email will not be received. Please send all inquiries to <a href=\"mailto:support@microstore.example\" style=\"color:#808080\" target=\"_blank\"><span style=\"color:#808080\">support@microstore.example</span></a>. telnoto and the telnoto logo are trademarks or registered trademarks of Melrito Holdings, Inc. in the United States and other countries.\r\n" +
                  "            \u00C2\u00A9 2014 Melrito, Inc. All rights reserved.\r\n" +
                  "         </div>\r\n" +
                  "         <div style=\"padding-top:10px\">\r\n" +
                  "            <a style=\"margin-left:165px;color:#2eb8e7;text-decoration:underline\" href=\"http://www.microstore.example/privacy\" target=\"_blank\">Privacy Policy</a>\r\n" +
                  "            <a style=\"margin-left:15px;color:#2eb8e7;text-decoration:underline\" href=\"http://www.microstore.example/terms\" target=\"_blank\">Terms of Service</a><div class=\"yj6qo\"></div><div class=\"adL\">\r\n" +
                  "         </div></div><div class=\"adL\">\r\n" +
                  "      </div></div><div class=\"adL\">\r\n" +
                  "   </div></div><div class=\"adL\">\r\n" +
                  "</div></div></div>\r\n" +
                  "</body></html>\r\n");

            return GenerationEnvironment.ToString();
        }

        int bgrdNdx = 0;
        public void WriteDollar(string caption, decimal amount)
        {
            string[] bgCols = new string[] {"background-color:#f4f4f4;border-bottom:1px solid #e2e2e2", "border-bottom:1px solid #e2e2e2"};
            bgrdNdx = (bgrdNdx + 1) % 2;
            WriteLine // using an interpolated string will cause a version conflict in the T4 code...
            (@"            <div style=""{0}"">
               <div style=""float:left;padding:10px"">{1}:</div>
               <div style=""float:right;padding:10px"">{2:C}</div>
               <div style=""clear:both""></div>
            </div>", bgCols[bgrdNdx], caption, amount);
        }

        /// <summary>
        /// Converts objects to strings using a configurable format provider.
        /// </summary>
        public class ToStringInstanceHelper
        {
            private IFormatProvider formatProviderField = CultureInfo.InvariantCulture;

            /// <summary>
            /// The format provider used for conversions; null values are ignored.
            /// </summary>
            public IFormatProvider FormatProvider
            {
                get { return formatProviderField; }
                set
                {
                    if (value != null)
                        formatProviderField = value;
                }
            }

            /// <summary>
            /// Converts the object using its ToString(IFormatProvider) overload when it has one.
            /// </summary>
            public string ToStringWithCulture(object objectToConvert)
            {
                if (objectToConvert == null)
                    throw new ArgumentNullException("objectToConvert");

                MethodInfo toStringMethod = objectToConvert.GetType().GetMethod("ToString", new Type[] { typeof(IFormatProvider) });
                if (toStringMethod == null)
                    return objectToConvert.ToString();

                return (string)toStringMethod.Invoke(objectToConvert, new object[] { formatProviderField });
            }
        }
    }
}
