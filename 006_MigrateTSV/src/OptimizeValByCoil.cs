/*
 * Adds an index on inventory.coilNumber, as version 18. It also rewrites ValidateProductByCoil to
 * look up the coil's product once and then read it from effectiveproduct, joined to its category
 * and the matching coil. Each index step checks whether the index exists first, so Up and Down
 * work whether or not it is already there. Down removes only the index; the rewritten procedure
 * stays.
 */
using System;
using System.Linq;
using FluentMigrator;

namespace MigrateTSV
{
    [Migration(18)]
    public class OptimizeValByCoil : Migration
    {
        public override void Up()
        {
            if (!(Schema.Table("inventory").Index("coilNumber").Exists()))
            {
                Create.Index("coilNumber").OnTable("inventory").OnColumn("coilNumber");
            }

            Execute.Sql("DROP PROCEDURE IF EXISTS `tsv`.`ValidateProductByCoil`");
            // UpdateEffectiveProduct runs with the looked-up ID before effectiveproduct is read.
            // If no coil matches, myProductID stays NULL and no product matches, but the aggregate
            // still returns one row with Valid 0 and null fields.
            Execute.Sql(@"CREATE DEFINER=`root`@`localhost` PROCEDURE `ValidateProductByCoil`(in_coilNumber VarChar(3))
BEGIN
DECLARE myProductID INTEGER;
SELECT ProductID INTO myProductID
FROM coil C
WHERE C.coilNumber = in_coilNumber;
CALL UpdateEffectiveProduct(myProductID);
SELECT	COUNT(*) AS Valid,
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
JOIN viewonlycoils C ON C.coilNumber = in_coilNumber
WHERE P.ProductID = myProductID;
END");
        }

        public override void Down()
        {
            if (Schema.Table("inventory").Index("coilNumber").Exists())
            {
                Delete.Index("coilNumber").OnTable("inventory");
            }
        }
    }
}
