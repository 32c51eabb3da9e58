/*
 * Drives a card purchase end to end against MdbReader, a played MDB cashless reader on a pty. It
 * checks the bytes the kiosk sends the reader and what reaches the GUI and the database. Each test
 * writes the reader's port and address into the custom settings before building TSVMgr, which
 * opens the reader while it starts. The GUI is installed afterwards and queues session and vend
 * events, which Expect then takes in order. Dispose clears the port setting and removes the pty.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using GARVIDEX.TSV.BusinessLogicComponents;
using GARVIDEX.TSV.DatabaseComponents;
using GARVIDEX.TSV.HardwareComponents;
using Xunit;
using Cashless = GARVIDEX.TSV.HardwareInterfaces.MDBLink.Cashless;

namespace TSV.Tests
{
    /// <summary>
    /// A card on the MDB cashless reader (custom settings MDBCOMPort and MDBCashlessAddress) through
    /// TSVMgr on TestVMC, as MainWindow drives it: addToCartByCoil, the reader's session
    /// (cashlessBeginSession, cashlessEndSession), startVend.
    /// </summary>
    public class CashlessTests : IDisposable
    {
        /// <summary>The GUI as MainWindow is one: it hears the reader's sessions and the vend results.</summary>
        private class Gui : StubGui, IGui
        {
            public readonly BlockingCollection<string> Events = new BlockingCollection<string>();

            /// <summary>
            /// This hides StubGui's member with new, and because Gui lists IGui again, calls made
            /// through IGui reach this method. Funds arrive in dollars and are recorded as whole
            /// cents, so a 500-cent card records "cashlessBeginSession 500".
            /// </summary>
            public new void CashlessEvent(object o, CashlessEventArgs e)
            {
                if (e.Command == Cashless.Command.Control && e.Response == Cashless.Response.BeginSession)
                    Events.Add("cashlessBeginSession " + (int)(e.FundsAvailable.Funds * 100));
                else if (e.Command == Cashless.Command.Control && e.Response == Cashless.Response.EndSession)
                    Events.Add("cashlessEndSession");
            }

            public new void ReportVendResult(string res) { Events.Add(res); }
        }

        private readonly MdbReader _reader = new MdbReader();
        private readonly Gui _gui = new Gui();

        public void Dispose()
        {
            // The setting is cleared before the pty is removed, so a TSVMgr built by a later test
            // finds no port left to open.
            Db.NonQuery("UpdateCustomMachineSettingByKey", ("in_key", "MDBCOMPort"), ("in_value", ""));
            _reader.Dispose();
        }

        private void Expect(params string[] events)
        {
            foreach (var expected in events)
            {
                // Each expected event must be the next one in the queue and arrive within 30 s, so
                // an extra or reordered event fails the Equal.
                Assert.True(_gui.Events.TryTake(out var e, 30000), "no " + expected);
                Assert.Equal(expected, e);
            }
        }

        /// <summary>Fills the cart, presents a card holding cents and starts the vend.</summary>
        private void Buy(TSVMgr tsv, int cents, params string[] coils)
        {
            // Emptying the cart first keeps items left by an earlier Buy from being vended again.
            tsv.ShoppingCart.EmptyCart(0);
            foreach (var coil in coils)
                Assert.Equal(ProductValidationResultEnums.AVAILABLE, tsv.ShoppingCart.AddProductByProductCoil(coil).Result);
            _reader.Card(cents);
            // MdbReader sends the card's cents as the session funds, which the GUI must report
            // before the vend starts.
            Expect("cashlessBeginSession " + cents);
            tsv.CheckoutManager.StartMultiVendTimer();
        }

        [Fact]
        public void CardSessionVendsWhatTheReaderApprovesAndRecordsTheSale()
        {
            foreach (var (coil, price) in new[] { ("171", 1.50m), ("172", 2.00m), ("173", 1.50m) })
                Db.SeedProduct(coil, price, 1);
            foreach (var s in new[] { ("MDBCOMPort", _reader.Port), ("MDBCashlessAddress", "10") })
                Db.NonQuery("UpdateCustomMachineSettingByKey", ("in_key", s.Item1), ("in_value", s.Item2));
            foreach (var s in new[] { ("ReportSaleToVMS", "true"), ("VMS2", "true"), ("SalesTaxRate", "10") })
                Db.SetMachineSetting(s.Item1, s.Item2);
            var tsv = new TSVMgr();
            // These are the startup requests: reset, then two 11 setup requests (the reader
            // answers the first with its config), then 14-01.
            Assert.Equal(new[] { "10", "11-00-03-10-02-01", "11-01-C3-50-00-00", "14-01" }, _reader.Requests);
            tsv.GuiManager.InstallGui(_gui);

            Buy(tsv, 500, "171", "172");
            Expect("VEND_SUCCESS", "cashlessEndSession");
            // Each vend request carries its price in bytes 2 and 3 (0x96 = 150 and 0xC8 = 200
            // cents). Both fit in 500, leaving 150 on the card. The sale of 3.85 is 3.50 plus 10 %
            // tax.
            Assert.Equal(new[] { "13-00-00-96-00-AB", "13-02-00-AB", "13-00-00-C8-00-AC", "13-02-00-AC", "13-04" }, _reader.Requests.Skip(4));
            var sale = Db.Query("SELECT * FROM salestransaction ORDER BY TransID DESC LIMIT 1").Rows[0];
            Assert.Equal(((int)VMSTenderType.DEBIT_CARD, 3.85m), ((int)sale["TenderTypeID"], (decimal)sale["TransAmount"]));

            Buy(tsv, 100, "173");
            // The price of 1.50 exceeds the card's 100 cents, so the reader answers "vend denied"
            // and coil 173 keeps its one item.
            Expect("VEND_FAILURE", "cashlessEndSession");
            Assert.Equal(VendResultEnums.FUNDS_DENIED, tsv.ShoppingCart.Items.Single().VendResult);
            Assert.Equal(new[] { "13-00-00-96-00-AD", "13-04" }, _reader.Requests.Skip(9));
            Assert.Equal(1, Db.Query("SELECT * FROM inventory WHERE coilNumber = @c", ("@c", "173")).Rows.Count);
        }

        [Fact]
        public void ReaderThatNeverReportsItsResetIsNotReady()
        {
            // The reader still acknowledges the reset request but never polls back its reset, so
            // MdbReady stays false.
            _reader.Resets = false;
            foreach (var s in new[] { ("MDBCOMPort", _reader.Port), ("MDBCashlessAddress", "10") })
                Db.NonQuery("UpdateCustomMachineSettingByKey", ("in_key", s.Item1), ("in_value", s.Item2));
            Assert.False(new TSVMgr().CheckoutManager.MdbReady);
        }
    }
}
