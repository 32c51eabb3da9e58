/*
 * Migration 8 replaces FetchProductByProductCategoryID so that it returns one row per product in a
 * category, with unsold stock summed over every coil holding that product. Down makes no change.
 */
using FluentMigrator;

namespace MigrateTSV {
    [Migration(8)]
    public class RomaineECOs : Migration {
        public override void Up() {
            Execute.Sql(@"DROP PROCEDURE IF EXISTS `tsv`.`FetchProductByProductCategoryID`");

// Products with no coil still appear when DropShipID is above zero. For example, a product in two
// coils with 3 and 2 items not pending sale gets an InventoryCount of 5.
Execute.Sql(@"CREATE DEFINER=`root`@`localhost` PROCEDURE `FetchProductByProductCategoryID`(in_productCategoryID int)
BEGIN
CALL RefreshEffectiveProduct();  
SELECT P.ProductID, P.Price, P.ListPrice, P.ProductName, P.ProductDescription, P.ProductCategoryID,
	P.SKU, 'N/A' AS CoilNumber,
	SUM((SELECT COUNT(*) FROM inventory I WHERE I.CoilNumber = C.CoilNumber AND I.MachineID = C.MachineID AND I.pendingSale = 0)) AS InventoryCount,
	'N/A' AS InventoryID, 'N/A' AS SerialNumber,
	C.MachineID,
	PC.CategoryName,
	P.DropShipID,
	P.isGroup,
	P.MaxLifetimeDays,
	P.Moniker
FROM viewproducts P
LEFT JOIN coil C ON P.ProductID = C.ProductID
LEFT JOIN productcategory PC ON P.ProductCategoryID = PC.ProductCategoryID
WHERE P.ProductCategoryID = in_productCategoryID
	AND ((C.CoilNumber IS NOT NULL) OR COALESCE(DropShipID, 0) > 0)
GROUP BY P.ProductID;
END");
        }

        public override void Down() {
            
        }
    }
}
