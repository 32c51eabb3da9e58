/*
 * Drives whole card sales through TSVMgr. Kiosk writes the payment, tax, vend and mail settings
 * and installs SaleGui, and Pay fills the cart and swipes a card. Each test then waits for the
 * GUI's card and vend events in order, and checks the rows written to the sales tables and the
 * mail in the maildir. The static switches BaseTransaction.Approve and Unreachable steer the
 * processor's answer, and they are reset after every test. SalesTaxRate is 10, so every charged
 * total is the item prices plus 10 percent.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using CrystalDecisions.CrystalReports.Engine;
using GARVIDEX.TSV.BusinessLogicComponents;
using GARVIDEX.TSV.DatabaseComponents;
using PayPal.Payments.Transactions;
using Xunit;

namespace TSV.Tests
{
    /// <summary>
    /// A sale as the Flash GUI drives it through TSVMgr (MainWindow's emptyCart, addToCartByCoil,
    /// setEmailReceiptInfo, enablePaymentDevice, setCardSecurityInfo, startVend), the card read as
    /// the swipe reader hands it on, paid through the Payflow stand-in, vended by the test VMC, the
    /// receipt mailed to the SMTP server that .ci/run starts (its maildir in TSV_MAILDIR).
    /// </summary>
    public class SaleTests : IDisposable
    {
        /// <summary>The GUI as MainWindow is one: it hears the card and vend results.</summary>
        private class SaleGui : StubGui, IGui
        {
            /// <summary>
            /// Events are added from the kiosk's own threads, and a BlockingCollection lets Expect
            /// wait for each one.
            /// </summary>
            public readonly BlockingCollection<string> Events = new BlockingCollection<string>();

            public new void CreditCardEvent(object o, CardEventArgs e) { Events.Add(e.EventId.ToString()); }

            public new void ReportVendResult(string res) { Events.Add(res); }

            /// <summary>
            /// Takes the events one at a time and demands the exact order given, waiting up to 60 s
            /// for each.
            /// </summary>
            public void Expect(params string[] events)
            {
                foreach (var expected in events)
                {
                    string e;
                    Assert.True(Events.TryTake(out e, 60000), "no " + expected);
                    Assert.Equal(expected, e);
                }
            }
        }

        private readonly SaleGui _gui = new SaleGui();

        /// <summary>
        /// xUnit creates a new instance for each test and disposes it afterwards. So the static
        /// switches go back to declining and reachable before the next test starts.
        /// </summary>
        public void Dispose()
        {
            BaseTransaction.Approve = false;
            BaseTransaction.Unreachable = false;
        }

        private TSVMgr Kiosk(string failCoils = "0", bool dummyCc = false, decimal riskApproveUnder = -1)
        {
            // FailTestVMCVends holds the list of coils whose vends the test VMC fails.
            // RiskApproveUnder defaults to -1, and one test raises it to 5.
            foreach (var s in new[] { ("CCReaderType", "MAGTEKSWIPEDYNAMAG"), ("CCProcessor", "payflow"),
                ("CCMerchantID", "vendor/user"), ("CCMerchantKey", "key"), ("DummyCC", dummyCc.ToString()),
                ("ReportSaleToVMS", "true"), ("VMS2", "true"), ("SalesTaxRate", "10"), ("FailTestVMCVends", failCoils),
                ("RiskApproveUnder", riskApproveUnder.ToString()), ("RiskApproveInterval", "0"), ("PrintReceipt", "false"),
                ("SmtpServer", "127.0.0.1"), ("EmailReceiptFromAddress", "kiosk@tsv.test") })
                Db.SetMachineSetting(s.Item1, s.Item2);
            var tsv = new TSVMgr();
            tsv.GuiManager.InstallGui(_gui);
            return tsv;
        }

        /// <summary>Fills the cart, asks for the receipt mail and swipes the card.</summary>
        private static void Pay(TSVMgr tsv, string mailTo, params string[] coils)
        {
            // The cart is emptied first, so a sale contains only the coils given here, and each of
            // them must be AVAILABLE.
            tsv.ShoppingCart.EmptyCart(0);
            foreach (var coil in coils)
                Assert.Equal(ProductValidationResultEnums.AVAILABLE, tsv.ShoppingCart.AddProductByProductCoil(coil).Result);
            Swipe(tsv, mailTo);
        }

        private static void Swipe(TSVMgr tsv, string mailTo)
        {
            tsv.ShoppingCart.ReceiptEmailAddress = mailTo;
            tsv.CheckoutManager.EnablePaymentDevice("PAYMENT_TYPE_CREDIT_CARD");
            tsv.CreditCard.SetCardSecurityInfo("12345", "123");
            Devices.Swipe(tsv, "%B4111111111111111^BUYER/TEST^3012101?", ";4111111111111111=3012101?");
        }

        /// <summary>
        /// The row with the highest key is taken as the one the sale just wrote.
        /// </summary>
        private static DataRow LastRow(string table, string key) => Db.Query($"SELECT * FROM {table} ORDER BY {key} DESC LIMIT 1").Rows[0];

        private static string Mail(string to)
        {
            // The maildir's new folder is checked every 100 ms, up to 300 times (about 30 s), and
            // the first file that names the address is returned.
            var dir = Path.Combine(Environment.GetEnvironmentVariable("TSV_MAILDIR") ?? "/tmp/tsvmail", "new");
            for (var i = 0; i < 300; i++, Thread.Sleep(100))
            {
                var mail = Directory.Exists(dir) ? Directory.GetFiles(dir).Select(File.ReadAllText).FirstOrDefault(m => m.Contains(to)) : null;
                if (mail != null) return mail;
            }
            throw new TimeoutException("no mail to " + to);
        }

        private static int Count(string table) => Db.Query("SELECT * FROM " + table).Rows.Count;

        [Fact]
        public void TwoItemCardSaleVendsBothRecordsTheSaleAndMailsTheReceipt()
        {
            var coils = new[] { "111", "112" };
            // Coil 111 is priced 1.50 and coil 112 is priced 2.50, and each holds 2 items. The
            // product names are read back for the receipt check.
            var names = coils.Select((c, i) => Db.Query("SELECT productName FROM product WHERE productID = @p",
                ("@p", Db.SeedProduct(c, 1.50m + i, 2))).Rows[0][0]).ToArray();
            var tsv = Kiosk();
            var printed = new ManualResetEvent(false);
            // The receipt counts as printed once its printing event reports the device disabled.
            tsv.ReceiptManager.ReceiptPrintingEvent += (o, e) => { if (e.DeviceEnableState == DeviceEnableState.Disabled) printed.Set(); };
            BaseTransaction.Approve = true;
            var cards = Count("cardtransaction");

            Pay(tsv, "buyer1@tsv.test", coils);
            // Two CARD_PROCESSING events come before the approval, and exactly one card
            // transaction row is added.
            _gui.Expect("CARD_PROCESSING", "CARD_PROCESSING", "CARD_APPROVED");
            Assert.Equal(cards + 1, Count("cardtransaction"));
            tsv.CheckoutManager.StartMultiVendTimer();
            _gui.Expect("VEND_SUCCESS");

            var card = LastRow("cardtransaction", "CardTransID");
            // The total works out as 1.50 + 2.50 = 4.00, plus 10 percent tax, which is 4.40. The
            // authorisation, the sale and the settlement request all carry 4.40, and the card is
            // stored as its last four digits.
            Assert.Equal(("1111", 4.40m, true), ((string)card["CardNumber"], (decimal)card["AuthTransAmount"], (bool)card["IsApproved"]));
            var sale = LastRow("salestransaction", "TransID");
            Assert.Equal((4.40m, card["CardTransID"]), ((decimal)sale["TransAmount"], sale["CardTransID"]));
            Assert.Equal(2, Db.Query("SELECT * FROM salestransactiondetail WHERE TransID = @t", ("@t", sale["TransID"])).Rows.Count);
            var settle = LastRow("cardsettlerequest", "CardSettleReqID");
            Assert.Equal((4.40m, card["CardTransID"], card["AuthTransactionID"]),
                ((decimal)settle["TransactionAmount"], settle["CardTransID"], settle["AuthTransactionID"]));
            // Each coil started with 2 items and one was vended, leaving one inventory row per
            // coil.
            Assert.All(coils, c => Assert.Equal(1, Db.Query("SELECT * FROM inventory WHERE coilNumber = @c", ("@c", c)).Rows.Count));
            // In quoted-printable mail a line ending in = is a soft break. Removing these lets
            // long product lines be matched whole.
            var mail = Mail("buyer1@tsv.test").Replace("=\n", "");
            Assert.All(names, n => Assert.Contains("Product:" + n, mail));
            Assert.Matches(@"\nTotal \S+4\.40\n", mail);

            tsv.ReceiptManager.RequestReceipt(true); // the shopper asks for a printed receipt after the vend
            Assert.True(printed.WaitOne(10000), "receipt not printed");
            // The printed report carries this sale's id in its SummaryData table.
            Assert.Equal(sale["TransID"], ReportDocument.Printed.Tables["SummaryData"].Rows[0]["SalesTransactionID"]);
            tsv.ShoppingCart.EmptyCart(0);
            // Emptying the cart after the sale clears the transaction number.
            Assert.Null(tsv.ShoppingCart.TransactionNumber);
        }

        [Fact]
        public void FailedItemsAreLeftUnchargedAndAFailedSaleIsReversed()
        {
            // Coils 122 and 123 are set to fail by the Kiosk argument below.
            foreach (var coil in new[] { "121", "122", "123" }) Db.SeedProduct(coil, 2.00m, 1);
            var tsv = Kiosk("122,123");
            BaseTransaction.Approve = true;

            // Only coil 121 vends, so only it is charged. 2.00 plus 10 percent is 2.20, and that
            // amount appears in the sale, in its single detail row and in the settlement request,
            // although the approved cart held two items.
            Pay(tsv, "buyer2@tsv.test", "121", "122");
            _gui.Expect("CARD_PROCESSING", "CARD_PROCESSING", "CARD_APPROVED");
            tsv.CheckoutManager.StartMultiVendTimer();
            _gui.Expect("VEND_SUCCESS");
            var sale = LastRow("salestransaction", "TransID");
            Assert.Equal(2.20m, sale["TransAmount"]);
            Assert.Equal("121", Db.Query("SELECT MachineColumn FROM salestransactiondetail WHERE TransID = @t", ("@t", sale["TransID"])).Rows.Cast<DataRow>().Single()[0].ToString());
            Assert.Equal(2.20m, LastRow("cardsettlerequest", "CardSettleReqID")["TransactionAmount"]);

            var (sales, settles) = (Count("salestransaction"), Count("cardsettlerequest"));
            Pay(tsv, "buyer3@tsv.test", "123");
            _gui.Expect("CARD_PROCESSING", "CARD_PROCESSING", "CARD_APPROVED");
            tsv.CheckoutManager.StartMultiVendTimer();
            // When every item fails, the result is VEND_FAILURE. No sale or settlement row is
            // added, and the buyer still gets a receipt marked as a vend failure.
            _gui.Expect("VEND_FAILURE");
            Assert.Equal((sales, settles), (Count("salestransaction"), Count("cardsettlerequest")));
            Assert.Contains("Subject: Purchase (VEND FAILURE) Receipt", Mail("buyer3@tsv.test"));
        }

        [Fact]
        public void DeclinedCardVendsNothing()
        {
            Db.SeedProduct("131", 3.00m, 1);
            var tsv = Kiosk();
            var cards = Count("cardtransaction");

            Pay(tsv, "buyer4@tsv.test", "131");
            // Approve is still false here, so the processor declines. Payment stays enabled for
            // another try, no card transaction is written, and the item is left pending.
            _gui.Expect("CARD_PROCESSING", "CARD_PROCESSING", "CARD_DECLINED");
            Assert.True(tsv.CheckoutManager.BCreditCardPaymentEnabled);
            Assert.Equal(cards, Count("cardtransaction"));
            Assert.Equal(VendResultEnums.VEND_PENDING, tsv.ShoppingCart.Items.Single().VendResult);
        }

        [Fact]
        public void UnreachableProcessorRiskApprovesSmallSalesAndChargesThemWhenItAnswers()
        {
            Db.SeedProduct("141", 2.00m, 1);
            Db.SeedProduct("142", 9.00m, 1);
            // With a limit of 5, coil 142 at 9.00 and coil 141 at 2.00 fall on either side of it,
            // with or without the 10 percent tax. So while the processor is unreachable, only the
            // smaller sale is risk-approved.
            var tsv = Kiosk(riskApproveUnder: 5);
            BaseTransaction.Unreachable = true;

            Pay(tsv, "buyer5@tsv.test", "142");
            _gui.Expect("CARD_PROCESSING", "CARD_PROCESSING", "CARD_CONNECTION_FAILURE");
            Pay(tsv, "buyer5@tsv.test", "141");
            _gui.Expect("CARD_PROCESSING", "CARD_PROCESSING", "CARD_APPROVED");
            // The processor is made reachable and approving before the vend, which lets the held
            // sale be charged.
            BaseTransaction.Unreachable = false;
            BaseTransaction.Approve = true;
            tsv.CheckoutManager.StartMultiVendTimer();
            _gui.Expect("VEND_SUCCESS");

            var sale = LastRow("salestransaction", "TransID");
            // The charge is made after the vend. The sale row is therefore checked every 100 ms,
            // for up to 30 s, until its CardTransID is set.
            for (var i = 0; i < 300 && sale["CardTransID"] is DBNull; i++, Thread.Sleep(100))
                sale = LastRow("salestransaction", "TransID");
            var settle = LastRow("cardsettlerequest", "CardSettleReqID");
            // The settlement request points at the same card transaction and carries 2.20, which
            // equals the sale total.
            Assert.Equal((sale["CardTransID"], 2.20m, 2.20m), (settle["CardTransID"], settle["TransactionAmount"], sale["TransAmount"]));
        }

        [Fact]
        public void DropShipItemIsOrderedByMail()
        {
            // The product is seeded with no stock. Added with true as the last argument, it still
            // reports AVAILABLE, and the order is mailed to the DropShipOrderEmailAddress setting.
            var product = Db.SeedProduct("161", 5.00m, 0);
            Db.SetMachineSetting("DropShipOrderEmailAddress", "orders@tsv.test");
            var tsv = Kiosk();
            BaseTransaction.Approve = true;

            tsv.ShoppingCart.EmptyCart(0);
            Assert.Equal(ProductValidationResultEnums.AVAILABLE, tsv.ShoppingCart.AddProductByProductId(product, 1, -1, true).Result);
            var ship = tsv.ShoppingCart.ShipOrder;
            (ship.Name, ship.Address1, ship.State, ship.Zip) = ("Test Buyer", "1 Main St", "TX", "75001");
            tsv.ShoppingCart.DropShipInfo = "Name=Test Buyer|Address=1 Main St";
            Swipe(tsv, "buyer7@tsv.test");
            _gui.Expect("CARD_PROCESSING", "CARD_PROCESSING", "CARD_APPROVED");
            tsv.CheckoutManager.StartMultiVendTimer();
            _gui.Expect("VEND_SUCCESS");
            Assert.Contains("Subject: Machine Order", Mail("orders@tsv.test"));
        }

        [Fact]
        public void DummyCcApprovesWithoutTheProcessor()
        {
            Db.SeedProduct("151", 1.00m, 1);
            var tsv = Kiosk(dummyCc: true);
            // Approve is never set here, yet the sale is approved. With DummyCC on, 1.00 plus tax
            // gives 1.10, and no settlement request is added.
            var settles = Count("cardsettlerequest");

            Pay(tsv, "buyer6@tsv.test", "151");
            _gui.Expect("CARD_PROCESSING", "CARD_PROCESSING", "CARD_APPROVED");
            tsv.CheckoutManager.StartMultiVendTimer();
            _gui.Expect("VEND_SUCCESS");
            Assert.Equal(1.10m, LastRow("salestransaction", "TransID")["TransAmount"]);
            Assert.Equal(settles, Count("cardsettlerequest"));
        }
    }
}
