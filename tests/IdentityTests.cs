/*
 * Builds one Kiosk for the whole test class. It points the identity settings at local accounts, a
 * barcode login and a magnetic-stripe age check with a 1000 ms inactivity timeout, and it installs
 * a GUI that records what reaches it. xUnit creates a new IdentityTests instance for every test,
 * and each one logs out and clears the record, so each expected list starts empty while the kiosk
 * and scanner stay up. Events come from the identity manager, the scanner and the login timer, so
 * every use of the shared list is locked.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using GARVIDEX.TSV.BusinessLogicComponents;
using GARVIDEX.TSV.DatabaseComponents;
using Xunit;
using static TSV.Tests.Db;

namespace TSV.Tests
{
    /// <summary>
    /// Shopper accounts and age checks as MainWindow calls them, with a GUI that records what reaches it.
    /// </summary>
    public class IdentityTests : IClassFixture<IdentityTests.Kiosk>
    {
        /// <summary>
        /// Listing IGui again in the base list re-implements the interface. Calls made through IGui
        /// therefore reach these new methods and not the ones in StubGui.
        /// </summary>
        public class Gui : StubGui, IGui
        {
            public readonly List<string> Seen = new List<string>();
            /// <summary>
            /// Each event is kept as one string, either its kind and shopper id or its operation
            /// and success. The tests compare these strings in order.
            /// </summary>
            public new void IdentityEvent(object o, IdentityEventArgs e) { lock (Seen) Seen.Add(e.IdentityType + " " + e.NewShopperId); }
            public new void OnCrudComplete(object o, CrudCompleteArgs<Shopper> e) { lock (Seen) Seen.Add(e.Operation + " " + e.Success); }
            public new void ReportAgeVerificationResult(string res) { lock (Seen) Seen.Add(res); }
        }

        public class Kiosk : IDisposable
        {
            public readonly TSVMgr Tsv;
            public readonly Gui Gui = new Gui();
            internal readonly OpticonScanner Scanner = new OpticonScanner();

            public Kiosk()
            {
                // The scanner's own port goes into the settings, so the kiosk talks to this
                // fixture's scanner. The 1000 ms LoginInactivityTimeout is what the expiry test's
                // sleeps are timed against.
                foreach (var (key, value) in new[] { ("IdentityProvider", "LocalDB"), ("IdentityDevice", "Login:Barcode,AgeVerification:MagStripe"),
                             ("OpticonBarcodePort", Scanner.Port), ("CCReaderType", "MAGTEKSWIPEDYNAMAG"), ("LoginInactivityTimeout", "1000") })
                    SetMachineSetting(key, value);
                Tsv = new TSVMgr();
                Tsv.GuiManager.InstallGui(Gui);
            }

            /// <summary>
            /// Only the scanner is disposed here.
            /// </summary>
            public void Dispose() => Scanner.Dispose();
        }

        private readonly BLIdentityMgr _identity;
        private readonly Kiosk _kiosk;
        private readonly List<string> _seen;

        public IdentityTests(Kiosk kiosk)
        {
            _kiosk = kiosk;
            _identity = kiosk.Tsv.IdentityMgr;
            _seen = kiosk.Gui.Seen;
            // The logout comes before the clear, so any event the logout itself reports is
            // dropped.
            _identity.Logout();
            lock (_seen) _seen.Clear();
        }

        private string CreateShopper(string secret)
        {
            // A 12-character slice of a Guid keeps names unique across tests and runs. The name is
            // returned lower-cased because the recorded events compare against that form.
            var name = "Shopper" + Guid.NewGuid().ToString("N").Substring(0, 12);
            _identity.Crud.CreateWithSecret(new Shopper(0) { ShopperName = name, FirstName = "Ann", MiddleName = "", LastName = "Lee", EmailAddress = "ann@example.com" }, secret);
            return name.ToLowerInvariant();
        }

        [Fact]
        public void CreatedShopperLogsInWithItsPasswordOnly()
        {
            var name = CreateShopper("pw1");
            // A second account under a name in use is refused, and its password opens nothing.
            _identity.Crud.CreateWithSecret(new Shopper(0) { ShopperName = name, FirstName = "Cy", MiddleName = "", LastName = "Lee", EmailAddress = "cy@example.com" }, "pw2");
            _identity.Login(name, "pw2");
            Assert.False(_identity.IsLoggedIn);
            _identity.Login(name, "pw1");
            Assert.True(_identity.IsLoggedIn);
            Assert.Equal("ann@example.com", _identity.GetLoggedInShopper().EmailAddress);
            _identity.Logout();
            // The first create succeeds and the duplicate fails. The wrong password is recorded as
            // a failed attempt, the right one logs in, and logout reports an empty shopper id.
            Assert.Equal(new[] { "CREATE True", "CREATE False", "FailedAttempt " + name, "LoggedIn " + name, "LoggingOut " }, _seen);
        }

        [Fact]
        public void ChangedPasswordAndUpdateAreStored()
        {
            var name = CreateShopper("old");
            // ChangePassword and the Update made through ICrud<Shopper> each report UPDATE True.
            // After them, only the new password logs in and the stored email is the updated one.
            _identity.Crud.ChangePassword(name, "new");
            ((ICrud<Shopper>)_identity.Crud).Update(new Shopper(0) { ShopperName = name, FirstName = "Bo", MiddleName = "", LastName = "Lee", EmailAddress = "bo@example.com" });
            _identity.Login(name, "old");
            Assert.False(_identity.IsLoggedIn);
            _identity.Login(name, "new");
            Assert.Equal("bo@example.com", _identity.GetLoggedInShopper().EmailAddress);
            Assert.Equal(new[] { "CREATE True", "UPDATE True", "UPDATE True", "FailedAttempt " + name, "LoggedIn " + name }, _seen);
        }

        [Fact]
        public void InactiveLoginExpiresUnlessKicked()
        {
            var name = CreateShopper("pw");
            _identity.Login(name, "pw");
            // The timing is worked against the 1000 ms timeout. The watchdog is kicked 600 ms
            // after login, and 600 ms after the kick the shopper is still logged in. A further
            // 1500 ms later, 2100 ms after the kick, the login has expired.
            Thread.Sleep(600);
            _identity.KickWatchdog();
            Thread.Sleep(600);
            Assert.True(_identity.IsLoggedIn);
            Thread.Sleep(1500);
            Assert.False(_identity.IsLoggedIn);
            Assert.Contains("LoginExpired ", _seen);
        }

        [Fact]
        public void ScannedBarcodeOfAKnownShopperLogsInAndUnknownIsRefused()
        {
            var name = CreateShopper("pw");
            var scanner = _kiosk.Scanner;
            _identity.EnableLogin();
            // A scan of a name with no account is answered with UnknownShopper and leaves the
            // kiosk anonymous. The test waits for each answer by counting events, because scans
            // are handled on another thread.
            scanner.Scan("nobody-" + name);
            Assert.True(Devices.Until(() => _seen.Count == 2), "no answer to the scan");
            Assert.False(_identity.IsLoggedIn);
            Assert.True(_identity.IsAnonymousUser());
            scanner.Scan(name);
            Assert.True(Devices.Until(() => _seen.Count == 3), "no answer to the scan");
            Assert.True(_identity.IsLoggedIn);
            _identity.DisableLogin();
            Assert.Equal(new[] { "CREATE True", "UnknownShopper nobody-" + name, "LoggedIn " + name }, _seen);
            // The scanner keeps every command it receives. The test waits until all eleven have
            // arrived, then compares the exact sequence sent while login was enabled and disabled.
            Devices.Until(() => scanner.Commands.Length == 11);
            Assert.Equal(new[] { "C01", "+F", "D5", "C1", "Z2", "[D1Z", "Z3", "S1", "S7", "S8", "Y" }, scanner.Commands);
        }

        [Fact]
        public void LicenceSwipeIsCheckedForAgeAndExpiry()
        {
            var tsv = _kiosk.Tsv;
            tsv.CustomMachineSettings.UpdateCustomMachineSettingByKey("ageRequirement", "21");
            var now = DateTime.Now;
            // The licence's second track carries the expiry as yyMM followed by the birth date as
            // yyyyMMdd, so the swipes differ only in those two dates.
            Action<DateTime, DateTime> licence = (expiry, birth) => Devices.Swipe(tsv,
                "%CAANYTOWN^LEE$ANN^1 MAIN ST?", ";6360141234567=" + expiry.ToString("yyMM") + birth.ToString("yyyyMMdd") + "?");

            tsv.CheckoutManager.DisablePaymentDevice();
            _identity.EnableAgeVerification();
            // Against the 21-year limit, a 30-year-old with an unexpired licence meets it, and so
            // does one with a fixed far expiry. A 17-year-old does not meet it. A licence that
            // expired a month ago is reported as expired.
            licence(now.AddYears(1), now.AddYears(-30));
            licence(new DateTime(2031, 6, 1), now.AddYears(-30));
            licence(now.AddYears(1), now.AddYears(-17));
            licence(now.AddMonths(-1), now.AddYears(-30));
            Devices.Swipe(tsv, "%B4111111111111111^BUYER/TEST^3012101?", ";4111111111111111=3012101?");  // a bank card: discarded
            _identity.DisableAgeVerification();
            // After DisableAgeVerification the same valid licence adds nothing, and the bank card
            // added nothing either. That leaves four results from six swipes.
            licence(now.AddYears(1), now.AddYears(-30));
            Assert.Equal(new[] { "AGE_REQUIREMENT_MET", "AGE_REQUIREMENT_MET", "AGE_REQUIREMENT_NOT_MET", "DRIVERS_LICENSE_EXPIRED" }, _seen);
        }
    }
}
