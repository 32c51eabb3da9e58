using FluentMigrator;

namespace MigrateTSV
{
    /// <summary>
    /// Migration 6 dropped FetchMerchandisingProductRecordsByMachineID, which the inventory
    /// manager still calls: one result set per tray (row) of the machine, in tray order, at most
    /// 10, each holding that tray's coils with their product and stock. A coil's tray is its
    /// number without the last digit (coils are numbered tray*10+channel).
    /// </summary>
    [Migration(27)]
    public class MerchandisingRecords : Migration
    {
        public override void Up()
        {
            Execute.Sql(@"DROP PROCEDURE IF EXISTS `tsv`.`FetchMerchandisingProductRecordsByMachineID`");
            Execute.Sql(@"CREATE PROCEDURE `FetchMerchandisingProductRecordsByMachineID`(in_machineID int)
BEGIN
DECLARE done INT DEFAULT 0;
DECLARE v_tray INT;
DECLARE trays CURSOR FOR
	SELECT DISTINCT CAST(C.CoilNumber AS UNSIGNED) DIV 10 AS tray
	FROM viewonlycoils C
	JOIN product P ON P.productID = C.productID
	WHERE C.MachineID = in_machineID
	ORDER BY tray
	LIMIT 10;
DECLARE CONTINUE HANDLER FOR NOT FOUND SET done = 1;
OPEN trays;
tray_loop: LOOP
	FETCH trays INTO v_tray;
	IF done THEN LEAVE tray_loop; END IF;
	SELECT P.productID AS ProductID, P.productName AS ProductName, P.price AS Price,
		C.CoilNumber AS CoilNumber, C.CoilQty AS Qty
	FROM viewonlycoils C
	JOIN product P ON P.productID = C.productID
	WHERE C.MachineID = in_machineID AND CAST(C.CoilNumber AS UNSIGNED) DIV 10 = v_tray
	ORDER BY CAST(C.CoilNumber AS UNSIGNED);
END LOOP;
CLOSE trays;
END");
        }

        public override void Down()
        {
        }
    }
}
