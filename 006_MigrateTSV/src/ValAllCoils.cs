/*
 * Version 19 recreates ValidateAllCoils, which lists each coil in viewonlycoils with its product
 * from effectiveproduct and its category name. It marks every row Valid 1 and orders coils
 * numerically. Migration 24 later replaces this procedure with a version that adds capacity,
 * mapping, spoilage and selection columns.
 */
using FluentMigrator;

namespace MigrateTSV
{
      [Migration(19)]
    public class ValAllCoils : Migration
    {
       
        public override void Up()
        {
            Execute.Sql(@"DROP PROCEDURE IF EXISTS `tsv`.`ValidateAllCoils`");
            // The LEFT JOIN keeps products with no category, giving CategoryName NULL. The inner
            // join on viewonlycoils drops products that sit in no coil.
            Execute.Sql(@"CREATE DEFINER=`root`@`localhost` PROCEDURE `ValidateAllCoils`()
BEGIN
SELECT	
    1 AS Valid,
	P.ProductID AS ProductID,
	P.ProductName AS ProductName,
	P.Price AS Price,
	P.ListPrice AS ListPrice,
	C.MachineID AS MachineID,
	C.CoilNumber AS CoilNumber,
	P.productDescription AS ProductDescription,
	P.MaxLifetimeDays AS MaxLifetimeDays,
	P.Moniker AS Moniker,
	'N/A' AS SerialNumber,
	P.Sku AS SKU,
	P.ProductCategoryID AS ProductCategoryID, 
	pc.categoryName AS CategoryName,
	P.DropShipID AS DropShipID,
	C.CoilQty AS InventoryCount,
	C.InventoryID AS InventoryID,
	P.IsGroup AS IsGroup
FROM effectiveproduct P
LEFT JOIN productcategory pc on pc.productCategoryID = P.productCategoryID
JOIN viewonlycoils C ON C.productID = P.ProductID
ORDER BY CONVERT(CoilNumber, unsigned);
END");
        }

        public override void Down()
        {


        }


    }
}
