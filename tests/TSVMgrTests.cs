using System;
using GARVIDEX.TSV.BusinessLogicComponents;
using GARVIDEX.TSV.HardwareInterfaces;
using Xunit;

namespace TSV.Tests
{
    /// <summary>
    /// The business layer as Module.Init builds it, against the migrated database (VMCPlatform
    /// TestVMC, the seeded machine).
    /// </summary>
    public class TSVMgrTests
    {
        [Fact]
        public void ConstructsEveryManagerWithTheMachineSettingsOfTheDatabase()
        {
            // A value that does not convert is passed over; the settings after it still load.
            var serial = "SN" + Guid.NewGuid().ToString("N");
            Db.SetMachineSetting("AutoZero", "1");
            Db.SetMachineSetting("MachineSerialNumber", serial);
            var tsv = new TSVMgr();
            Db.SetMachineSetting("AutoZero", "false");

            Assert.Equal("TestVMC", tsv.MachineSettings.VmcPlatform);
            Assert.Equal(serial, tsv.MachineSettings.MachineSerialNumber);
            Assert.Equal("TestVMC", tsv.VendManager.Vmc.GetType().Name);
            Assert.All(new object[] { tsv.GuiManager, tsv.DoorManager, tsv.ComponentMgr, tsv.Product, tsv.Notification,
                tsv.CreditCard, tsv.InventoryControl, tsv.CheckoutManager, tsv.ShoppingCart, tsv.ReceiptManager,
                tsv.EventManager, tsv.Events, tsv.MachineStatus, tsv.Display, tsv.Coupon, tsv.MaintenanceMgr,
                tsv.PlaylistMgr }, Assert.NotNull);
        }
    }
}
