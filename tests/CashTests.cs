using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using GARVIDEX.TSV.BusinessLogicComponents;
using GARVIDEX.TSV.DatabaseComponents;
using Xunit;

namespace TSV.Tests
{
    /// <summary>
    /// Cash through the Paylink money handler (custom setting HasBillCoin) on its stand-in
    /// (stubs/libaes_access), as MainWindow drives it: enablePaymentDevice, fetchCreditBalance
    /// (CheckoutManager.Balance), startVend. One kiosk for the class: there is one unit in the
    /// process, and every Paylink polls it.
    /// </summary>
    public class CashTests : IClassFixture<CashTests.Kiosk>
    {
        [DllImport("libaes_access")] private static extern int StandInInsert(int amount);
        [DllImport("libaes_access")] private static extern void StandInQueueEvent(int code);
        [DllImport("libaes_access")] private static extern void StandInSetFloat(int amount);
        [DllImport("libaes_access")] private static extern int CurrentPaid();

        /// <summary>The GUI as MainWindow is one: it hears the balance, the payouts and the vend results.</summary>
        public class Gui : StubGui, IGui
        {
            /// <summary>
            /// Re-declaring IGui makes interface calls land on these new members instead of
            /// StubGui's, and each one turns its call into a string queued for Expect.
            /// </summary>
            public readonly BlockingCollection<string> Events = new BlockingCollection<string>();
            public new void HandleCreditBalanceChanged(int balance, int inserted) { Events.Add($"balance {balance} {inserted}"); }
            public new void NotifyPayingOut(int amount) { Events.Add("paying out " + amount); }
            public new void ReportVendResult(string res) { Events.Add(res); }
        }

        public class Kiosk : IDisposable
        {
            public readonly TSVMgr Tsv;
            public readonly Gui Gui = new Gui();

            public Kiosk()
            {
                // The settings are written before TSVMgr is built, so it starts with the cash
                // handler and VMS reporting on, a 10% tax rate, and coil 913 set to fail.
                Db.NonQuery("UpdateCustomMachineSettingByKey", ("in_key", "HasBillCoin"), ("in_value", "true"));
                foreach (var s in new[] { ("ReportSaleToVMS", "true"), ("VMS2", "true"), ("SalesTaxRate", "10"), ("FailTestVMCVends", "913") })
                    Db.SetMachineSetting(s.Item1, s.Item2);
                Tsv = new TSVMgr();
                Tsv.GuiManager.InstallGui(Gui);
                StandInSetFloat(10000);
            }

            public void Dispose() => Db.NonQuery("UpdateCustomMachineSettingByKey", ("in_key", "HasBillCoin"), ("in_value", "false"));
        }

        private readonly TSVMgr _tsv;
        private readonly Gui _gui;

        public CashTests(Kiosk kiosk)
        {
            (_tsv, _gui) = (kiosk.Tsv, kiosk.Gui);
            _tsv.CheckoutManager.ResetCreditBalance();
            _tsv.ShoppingCart.EmptyCart(0);
            _tsv.CheckoutManager.EnablePaymentDevice("PAYMENT_TYPE_CASH");
            // Drains events left by earlier tests until 300 ms pass with none, so Expect sees only
            // this test's events.
            while (_gui.Events.TryTake(out _, 300)) { }
        }

        private void Expect(params string[] events)
        {
            foreach (var expected in events)
            {
                // Events must arrive in exactly this order, each within 30 s.
                Assert.True(_gui.Events.TryTake(out var e, 30000), "no " + expected);
                Assert.Equal(expected, e);
            }
        }

        private void Insert(int amount, int balance)
        {
            Assert.Equal(1, StandInInsert(amount));
            Expect($"balance {balance} {amount}");
        }

        private void Vend(params string[] coils)
        {
            foreach (var coil in coils)
                Assert.Equal(ProductValidationResultEnums.AVAILABLE, _tsv.ShoppingCart.AddProductByProductCoil(coil).Result);
            _tsv.CheckoutManager.StartMultiVendTimer();
        }

        [Fact]
        public void CashIsTakenWhileAcceptedAndASalePaysItsChangeOrRefunds()
        {
            Db.SeedProduct("911", 1.50m, 1);
            Db.SeedProduct("912", 2.50m, 1);
            Db.SeedProduct("913", 1.00m, 1);
            var paid = CurrentPaid();

            _tsv.CheckoutManager.DisablePaymentDevice();
            Assert.Equal(0, StandInInsert(100));
            _tsv.CheckoutManager.EnablePaymentDevice("PAYMENT_TYPE_CASH");
            Insert(100, 100);
            Insert(500, 600);
            Assert.Equal(600, _tsv.CheckoutManager.Balance);

            Vend("911", "912");
            // Worked example: 1.50 + 2.50 = 4.00, plus 10% tax = 4.40, so 600 cents of credit
            // leaves 160 change; that is paid out and the balance drops to 0.
            Expect("balance 160 0", "paying out 160", "balance 0 -160", "VEND_SUCCESS");
            Assert.Equal((160, 0), (CurrentPaid() - paid, _tsv.CheckoutManager.Balance));
            var sale = Db.Query("SELECT * FROM salestransaction ORDER BY TransID DESC LIMIT 1").Rows[0];
            Assert.Equal(((int)VMSTenderType.CASH, 4.40m), ((int)sale["TenderTypeID"], (decimal)sale["TransAmount"]));

            _tsv.ShoppingCart.EmptyCart(0);
            Insert(500, 500);
            Vend("913");
            // Coil 913 is set to fail, so the whole 500 is refunded, making 160 + 500 = 660 paid
            // since the test began.
            Expect("paying out 500", "balance 0 -500", "VEND_FAILURE");
            Assert.Equal(660, CurrentPaid() - paid);
        }

        [Fact]
        public void CoinReturnRefundsTheCreditAndANoteRejectIsReported()
        {
            var paid = CurrentPaid();
            Func<int> rejects = () => Db.Query("SELECT * FROM event WHERE eventTypeID = @t", ("@t", (int)VMSEventType.BC_NOTE_REJECT_NOTE)).Rows.Count;
            var before = rejects();

            Insert(200, 200);
            // After this queued event, the test expects all 200 of credit to be paid back.
            StandInQueueEvent(0xC8);
            Expect("balance 0 -200");
            Assert.Equal(200, CurrentPaid() - paid);

            StandInQueueEvent(0x102);
            // The report is checked by polling the event table until one more such row appears.
            Assert.True(Devices.Until(() => rejects() == before + 1), "note reject not reported");
        }
    }
}
