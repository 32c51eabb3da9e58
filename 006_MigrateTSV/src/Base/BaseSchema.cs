using FluentMigrator;

namespace MigrateTSV
{
    /// <summary>
    /// The tables and the BigToInt function that migrations 4..26 build on.
    /// </summary>
    [Migration(1)]
    public class BaseTables : Migration
    {
        public override void Up()
        {
            Execute.EmbeddedScript("BaseTables.sql");
        }

        public override void Down()
        {
        }
    }

    /// <summary>
    /// The procedures the kiosk calls that no later migration creates.
    /// </summary>
    [Migration(2)]
    public class BaseProcedures : Migration
    {
        public override void Up()
        {
            Execute.EmbeddedScript("BaseProcedures.sql");
        }

        public override void Down()
        {
        }
    }

    /// <summary>
    /// What the kiosk needs to start and vend: one machine, run by the test VMC, no camera.
    /// </summary>
    [Migration(3)]
    public class BaseSettings : Migration
    {
        public override void Up()
        {
            Insert.IntoTable("machine").Row(new { machineID = 1, machineName = "TSV" });
            Insert.IntoTable("machinesettings").Row(new { key = "VMCPlatform", value = "TestVMC" });
            Insert.IntoTable("custommachinesettings").Row(new { key = "bCamOnVend", value = "False" });
            Insert.IntoTable("custommachinesettings").Row(new { key = "CameraOnCardAuth", value = "False" });
        }

        public override void Down()
        {
        }
    }
}
