/*
 * Exercises the kiosk's service features through a freshly built TSVMgr per test: machine faults
 * and the door lock, scheduled cleaning, coupon validation against the cart, and the heartbeat.
 * Each test writes the machine settings it needs to the database before constructing the manager,
 * so the manager starts with them. xUnit builds a new instance for every test and calls Dispose
 * afterwards, which writes back the values any test may have changed. The coupon and heartbeat
 * tests meet the service only through files in a shared directory under the temp path.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using GARVIDEX.TSV.BusinessLogicComponents;
using GARVIDEX.TSV.DatabaseComponents;
using GARVIDEX.TSV.HardwareInterfaces;
using Xunit;

namespace TSV.Tests
{
    /// <summary>
    /// Machine service, cleaning, coupons and heartbeat through TSVMgr on TestVMC. Coupons and beats
    /// go to the stubs/VmsServices stand-in, which runs with its default data directory.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// Directory where the coupon test appends coupons.txt entries and the heartbeat test reads
        /// beats.txt; it must match the directory the service uses.
        /// </summary>
        static readonly string VmsData = Path.Combine(Path.GetTempPath(), "VmsServices");

        /// <summary>
        /// Mono's settings provider reads the entry assembly's config, which a test's AppDomain has
        /// none of: the kiosk's settings get the coupon service's URL from the App.config.
        /// </summary>
        static ServiceTests()
        {
            // Reads the coupon service URL from this test assembly's config section.
            var section = (ClientSettingsSection)ConfigurationManager.GetSection("applicationSettings/GARVIDEX.TSV.Properties.Settings");
            // The settings type is looked up by name by reflection, and its static Default
            // instance is fetched with a null target.
            var settings = (SettingsBase)typeof(TSVMgr).Assembly.GetType("GARVIDEX.TSV.Properties.Settings").GetProperty("Default").GetValue(null);
            // ValueXml holds the serialized setting element, so its inner text is the plain URL.
            settings["TSV_com_avtvms_www_CouponSvc"] = section.Settings.Get("TSV_com_avtvms_www_CouponSvc").Value.ValueXml.InnerText;
        }

        public void Dispose()
        {
            // The four keys are the ones the tests below set; resetting them keeps one test's
            // choices from leaking into the next.
            Db.SetMachineSetting("SecuritySensors", "false");
            Db.SetMachineSetting("CleanPeriod", "Never");
            Db.SetMachineSetting("VmsCompatLevel", "2");
            Db.SetMachineSetting("HeartbeatInterval", "0");
            new BLMachineSettingsMgr();
        }

        [Fact]
        public void FaultComesBackAndClearsAndTheDoorIsReleasedAndSecured()
        {
            // Must be on before the TSVMgr is built, since the test then drives its
            // SecuritySensorsManager.
            Db.SetMachineSetting("SecuritySensors", "true");
            var tsv = new TSVMgr();
            var vmc = tsv.VendManager.Vmc;

            Assert.Contains(0, vmc.MachineIds());
            // Single also fails if machine 0 reports no fault or more than one.
            Assert.Equal("FAULT IN 485 BUS", vmc.GetFaults(0).Single().FaultDescription);
            Assert.True(vmc.ClearMachineFaults(0));

            var door = tsv.SecuritySensorsManager;
            // The sensors are activated before the door is released and secured.
            door.Activate();
            door.ReleaseDoor();
            door.SecureDoor();
            Assert.Equal(DoorLockState.Secured, door.GetDoorState());
            Assert.False(door.DoorInFaultMode() || door.TiltInFaultMode());
        }

        [Fact]
        public void CleaningComesDueAndRunsOnlyWhenIdle()
        {
            // The due time is ten seconds ahead, so a daily clean is scheduled for a time of day
            // that comes up during the test.
            var due = DateTime.Now.AddSeconds(10);
            Db.SetMachineSetting("CleanPeriod", "Daily");
            Db.SetMachineSetting("CleanAt", due.ToString("HH:mm:ss"));
            var busy = new TSVMgr();
            // Only the second manager keeps its default GUI mode, so the expected events show
            // cleaning running on the idle kiosk and never on the busy one.
            busy.MachineStatus.GuiMode = GuiMode.Other;
            var idle = new TSVMgr();
            var seen = new List<string>();
            busy.MaintenanceMgr.ServiceStatusChanged += (o, e) => seen.Add("busy " + e.Reason);
            idle.MaintenanceMgr.ServiceStatusChanged += (o, e) => seen.Add("idle " + e.Reason);
            // At least one second must remain before the due time, or the handlers might have been
            // attached after cleaning already started.
            Assert.True(DateTime.Now < due.AddSeconds(-1), "the kiosk took too long to start");

            // Sleeps until three seconds past due; with 8.5 s left it sleeps 11.5 s, time for
            // cleaning to start and return to operational.
            Thread.Sleep(due - DateTime.Now + TimeSpan.FromSeconds(3));

            Assert.Equal(new[] { "idle CLEANING", "idle OPERATIONAL" }, seen);
        }

        [Fact]
        public void ValidCouponDiscountsTheCartAndOnceUsedOrUnknownIsRefused()
        {
            // A fresh code and a random id from 1000 up keep each run's coupon apart from lines
            // appended earlier.
            var code = "C" + Guid.NewGuid().ToString("N");
            var id = new Random().Next(1000, int.MaxValue);
            File.AppendAllText(Path.Combine(VmsData, "coupons.txt"), code + " " + id + " 10 percent once\n");
            Db.SetMachineSetting("VmsCompatLevel", "4");
            var tsv = new TSVMgr();
            // Product on coil 141 at 4.00 with one in stock; the 10 percent coupon then gives a
            // 0.40 discount.
            Db.SeedProduct("141", 4m, 1);
            Assert.Equal(ProductValidationResultEnums.AVAILABLE, tsv.ShoppingCart.AddProductByProductCoil("141").Result);

            var coupon = tsv.Coupon.ValidateCoupon(code);
            // Up to 40 tries 250 ms apart, about ten seconds, before the last null reaches the
            // assertion.
            for (var i = 0; i < 40 && coupon == null; i++) // the client is built in the background
            {
                Thread.Sleep(250);
                coupon = tsv.Coupon.ValidateCoupon(code);
            }
            Assert.Equal(id, coupon.CouponID);
            Assert.Equal(0.40m, tsv.ShoppingCart.Discount);
            Assert.Equal(VendResultEnums.SUCCESS, tsv.Vend());

            // The coupon was marked once, so after the vend it is refused; the discount then reads
            // zero.
            Assert.Null(tsv.Coupon.ValidateCoupon(code));
            Assert.Null(tsv.Coupon.ValidateCoupon("unknown" + code));
            Assert.Equal(0m, tsv.ShoppingCart.Discount);
        }

        [Fact]
        public void HeartbeatReachesTheMonitoringServerWithTheSerialNumber()
        {
            var serial = "SN" + Guid.NewGuid().ToString("N");
            Db.SetMachineSetting("MachineSerialNumber", serial);
            Db.SetMachineSetting("VmsCompatLevel", "3");
            Db.SetMachineSetting("HeartbeatInterval", "5");
            var tsv = new TSVMgr();

            // Polls up to 60 times at 500 ms, about 30 seconds, until a first heartbeat time is
            // recorded; a missing beat then fails the file check.
            for (var i = 0; i < 60 && tsv.LastHeartbeatTime() == default(DateTime); i++)
                Thread.Sleep(500);

            Assert.Contains("serialNumber=" + serial, File.ReadAllText(Path.Combine(VmsData, "beats.txt")));
        }
    }
}
