/*
 * Redefines ValidateProductByProductID, as version 9, so that the single row it returns prefers a
 * coil that still holds stock. It calls UpdateEffectiveProduct first, then groups the product's
 * coils by coil number and ranks them. For example, coils holding 3, 0 and no quantity get
 * coilOrder 3, 9999 and 10000, so LIMIT 1 returns the coil holding 3. A product with no coils
 * still yields one row, with CoilQty 0.
 */
using FluentMigrator;

namespace MigrateTSV
{
    [Migration(9)]
    public class FixZeroCountVend : Migration
    {
        public override void Up()
        {
            Execute.Sql("DROP PROCEDURE IF EXISTS `tsv`.`ValidateProductByProductID`");

            Execute.Sql(@"CREATE DEFINER=`root`@`localhost` PROCEDURE `ValidateProductByProductID`(in_productID int)
BEGIN

CALL UpdateEffectiveProduct(in_productID);

SELECT	COUNT(*) AS Valid,
	P.ProductID AS ProductID,
	P.ProductName AS ProductName,
	P.Price AS Price,
	P.ListPrice AS ListPrice,
	C.MachineID AS MachineID,
	C.CoilNumber AS CoilNumber,
	COALESCE(C.CoilQty, 0) AS CoilQty,
    # select coils with lowest inventory level first (older stock)
    # but always prefer coils with non-zero inventory
    # 10,000 seemed like a sufficiently high number to move stuff out of way. 
    CASE
        WHEN C.CoilQty IS NULL THEN 10000
        WHEN C.CoilQty = 0 THEN 9999
        ELSE C.CoilQty
    END AS coilOrder,
	P.productDescription AS ProductDescription,
	P.MaxLifetimeDays AS MaxLifetimeDays,
	P.Moniker AS Moniker,
	P.serialNumber AS SerialNumber,
	P.Sku AS SKU,
	P.ProductCategoryID AS ProductCategoryID, 
	P.categoryName AS CategoryName,
	P.DropShipID AS DropShipID,
	P.InventoryCount AS InventoryCount,
	C.InventoryID AS InventoryID,
	P.IsGroup AS IsGroup
FROM viewproducts P
LEFT JOIN viewonlycoils C ON C.ProductID = P.ProductID
WHERE P.productID = in_productID
GROUP BY C.CoilNumber
ORDER BY coilOrder asc
LIMIT 1
;

END");
        }

        public override void Down()
        {
        }
    }
}
