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
            var tsv = new TSVMgr();

            Assert.Equal("TestVMC", tsv.MachineSettings.VmcPlatform);
            Assert.Equal("TestVMC", tsv.VendManager.Vmc.GetType().Name);
            Assert.All(new object[] { tsv.GuiManager, tsv.DoorManager, tsv.ComponentMgr, tsv.Product, tsv.Notification,
                tsv.CreditCard, tsv.InventoryControl, tsv.CheckoutManager, tsv.ShoppingCart, tsv.ReceiptManager,
                tsv.EventManager, tsv.Events, tsv.MachineStatus, tsv.Display, tsv.Coupon, tsv.MaintenanceMgr,
                tsv.PlaylistMgr }, Assert.NotNull);
        }
    }
}
