/*
 * Version 26 replaces ValidateProductByProductID with a two-argument form whose in_higherFirst
 * flag picks which of a product's coils comes first. Unlike the version from migration 24, it no
 * longer calls UpdateEffectiveProduct before reading, and callers must pass both arguments.
 */
using FluentMigrator;

namespace MigrateTSV
{
      [Migration(26)]
    public class CoilSelectionStrategy : Migration
    {
       
        public override void Up()
        {
          
            Execute.Sql(@"DROP PROCEDURE IF EXISTS `tsv`.`ValidateProductByProductID`");
            // Worked example for coils holding 3, 7 and 0 items. With in_higherFirst false the
            // orders are 3, 7 and 9999, so the coil with 3 is chosen. With it true the orders are
            // 9997, 9993 and 10000, so the coil with 7 is chosen. A missing coil scores 10000
            // either way.
            Execute.Sql(@"CREATE DEFINER=`root`@`localhost` PROCEDURE `ValidateProductByProductID`(in_productID INT, in_higherFirst BOOLEAN)
BEGIN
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
		# vend coils with lower # of items first
		# generally, empties out a coil at a time
		# this can help get rid of older inventory first
		WHEN NOT in_higherFirst AND C.CoilQty IS NULL THEN 10000
		WHEN NOT in_higherFirst AND C.CoilQty <= 0 THEN 9999
		WHEN NOT in_higherFirst AND C.CoilQty > 0 THEN C.CoilQty
		
		# vend coils with higher quantity of identical product first
		# generally, results in ""fair"" round-robin between coils
		# better for merchandising on glass-front machines since
		# less likelihood of an empty-coil.
		ELSE 10000 - COALESCE(C.CoilQty, 0)
		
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
ORDER BY coilOrder ASC
LIMIT 1
;
END");
        }

        public override void Down()
        {


        }


    }
}
