using FluentMigrator;

namespace MigrateTSV
{
    /// <summary>
    /// Migration 6 dropped FetchMerchandisingProductRecordsByMachineID, which the inventory
    /// manager still calls: one row per coil of the machine with its product and stock.
    /// </summary>
    [Migration(27)]
    public class MerchandisingRecords : Migration
    {
        public override void Up()
        {
            Execute.Sql(@"DROP PROCEDURE IF EXISTS `tsv`.`FetchMerchandisingProductRecordsByMachineID`");
            Execute.Sql(@"CREATE PROCEDURE `FetchMerchandisingProductRecordsByMachineID`(in_machineID int)
BEGIN
SELECT P.productID AS ProductID, P.productName AS ProductName, P.price AS Price,
	C.CoilNumber AS CoilNumber, C.CoilQty AS Qty
FROM viewonlycoils C
JOIN product P ON P.productID = C.productID
WHERE C.MachineID = in_machineID
ORDER BY CAST(C.CoilNumber AS UNSIGNED);
END");
        }

        public override void Down()
        {
        }
    }
}
