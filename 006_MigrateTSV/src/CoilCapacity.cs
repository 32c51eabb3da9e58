/*
 * Version 24 extends the coil read paths with capacity, mapping, spoilage and selection data. Up
 * recreates ValidateAllCoils, ValidateProductByCoil, ValidateProductByProductID and
 * ValidateProductBySelection so their result sets carry Capacity, MappedTo, SpoiledAsOf and
 * Selection. It then rebuilds the viewonlycoils and viewcoils views that supply those columns.
 * Each object is dropped if present and created again. ValidateAllCoils here replaces the version
 * from migration 19, and migration 26 replaces ValidateProductByProductID again.
 */
using FluentMigrator;

namespace MigrateTSV
{
      [Migration(24)]
    public class CoilCapacity : Migration
    {
       
        public override void Up()
        {
          
            // The procedures are created before the views they read. MySQL resolves those names
            // when a procedure runs, so the rebuilt views only need to exist by the first call.
            Execute.Sql(@"DROP PROCEDURE IF EXISTS `tsv`.`ValidateAllCoils`");
            // Valid is the constant 1, and rows are ordered by coil number as an unsigned integer,
            // so coils 1, 2 and 10 come back in that order rather than 1, 10, 2. InventoryCount
            // and CoilQty both carry the coil's count from viewonlycoils.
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
    C.CoilQty AS CoilQty,
	C.InventoryID AS InventoryID,
	C.capacity As Capacity,
	C.mappedTo as MappedTo,
	C.spoiledAsOf as SpoiledAsOf,
	C.selection as Selection,
	P.IsGroup AS IsGroup
FROM effectiveproduct P
LEFT JOIN productcategory pc on pc.productCategoryID = P.productCategoryID
JOIN viewonlycoils C ON C.productID = P.ProductID
ORDER BY CONVERT(CoilNumber, unsigned);
END");
            Execute.Sql(@"DROP PROCEDURE IF EXISTS `tsv`.`ValidateProductByCoil`");
            // Looks up the coil's product ID first, passes it to UpdateEffectiveProduct, then
            // reads effectiveproduct for it. COUNT(*) with no GROUP BY makes the query return
            // exactly one row, with Valid 0 and the other columns NULL when nothing matches.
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
	C.CoilQty AS InventoryCount,
	C.CoilQty AS CoilQty,
	C.capacity As Capacity,
	C.mappedTo as MappedTo,
	C.spoiledAsOf as SpoiledAsOf,
	C.selection as Selection,
	P.productDescription AS ProductDescription,
	P.MaxLifetimeDays AS MaxLifetimeDays,
	P.Moniker AS Moniker,
	'N/A' AS SerialNumber,
	P.Sku AS SKU,
	P.ProductCategoryID AS ProductCategoryID, 
	pc.categoryName AS CategoryName,
	P.DropShipID AS DropShipID,
	C.InventoryID AS InventoryID,
    P.IsGroup AS IsGroup
FROM effectiveproduct P
LEFT JOIN productcategory pc on pc.productCategoryID = P.productCategoryID
JOIN viewonlycoils C ON C.coilNumber = in_coilNumber
WHERE P.ProductID = myProductID;
END");
            Execute.Sql(@"DROP PROCEDURE IF EXISTS `tsv`.`ValidateProductByProductID`");
            // Ranks the product's coils by coilOrder and keeps the first. Example: coils holding
            // 5, 2 and 0 items get orders 5, 2 and 9999, so the coil with 2 is returned. A product
            // with no coil comes back through the LEFT JOIN with CoilQty 0 and order 10000.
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
	C.InventoryID AS InventoryID,
	C.capacity As Capacity,
	C.mappedTo as MappedTo,
	C.spoiledAsOf as SpoiledAsOf,
	C.selection as Selection,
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
	P.IsGroup AS IsGroup
FROM viewproducts P
LEFT JOIN viewonlycoils C ON C.ProductID = P.ProductID
WHERE P.productID = in_productID
GROUP BY C.CoilNumber
ORDER BY coilOrder asc
LIMIT 1
;

END");
            Execute.Sql(@"DROP PROCEDURE IF EXISTS `tsv`.`ValidateProductBySelection`");
            // Takes the product of one viewcoils row with this selection and refreshes it through
            // UpdateEffectiveProduct. It then joins viewproducts to viewonlycoils filtered by the
            // same selection, and COUNT(*) turns the result into one row.
            Execute.Sql(@"CREATE DEFINER=`root`@`localhost` PROCEDURE `ValidateProductBySelection`(in_selection varchar(5))
BEGIN

DECLARE myProductID INTEGER;

SELECT ProductID INTO myProductID
FROM viewCoils C
WHERE C.selection = in_selection
LIMIT 1;

CALL UpdateEffectiveProduct(myProductID);

SELECT	COUNT(*) AS Valid,
	P.ProductID AS ProductID,
	P.ProductName AS ProductName,
	P.Price AS Price,
	P.ListPrice AS ListPrice,
	C.MachineID AS MachineID,
	C.CoilNumber AS CoilNumber,
	C.CoilQty AS InventoryCount,
    C.CoilQty AS CoilQty,
	C.InventoryID AS InventoryID,
	C.capacity As Capacity,
	C.mappedTo as MappedTo,
	C.spoiledAsOf as SpoiledAsOf,
	C.selection as Selection,
	P.productDescription AS ProductDescription,
	P.MaxLifetimeDays AS MaxLifetimeDays,
	P.Moniker AS Moniker,
	P.serialNumber AS SerialNumber,
	P.Sku AS SKU,
	P.ProductCategoryID AS ProductCategoryID, 
	P.categoryName AS CategoryName,
	P.DropShipID AS DropShipID,
	P.IsGroup AS IsGroup
FROM viewproducts P
JOIN viewonlycoils C ON C.ProductID = P.ProductID
WHERE C.selection = in_selection;
END");
            Execute.Sql(@"DROP VIEW IF EXISTS `tsv`.`viewonlycoils`");
            // Counts, per coil number, the inventory rows with pendingSale 0. The LEFT JOIN keeps
            // coils with no such rows, and COUNT on I.coilNumber gives them 0. The count passes
            // through BigToInt before it becomes CoilQty.
            Execute.Sql(@"CREATE ALGORITHM=UNDEFINED DEFINER=`root`@`localhost` SQL SECURITY DEFINER VIEW `viewonlycoils` AS
SELECT
	C.machineID AS MachineID,
	C.coilID AS CoilID,
	C.coilNumber AS CoilNumber,
	C.selection AS Selection,
    C.productID As productID,
	C.spoiledAsOf AS SpoiledAsOf,
	C.capacity As Capacity,
	C.mappedTo as MappedTo,
	BigToInt(COUNT(I.coilNumber)) AS CoilQty,
	I.inventoryID AS InventoryID
FROM coil C
LEFT JOIN inventory I ON I.coilNumber = C.coilNumber AND I.pendingSale = 0
GROUP BY C.coilNumber;");
            Execute.Sql(@"DROP VIEW IF EXISTS `tsv`.`viewcoils`");
            // Uses the same per-coil count as viewonlycoils and adds ProductID and ProductName.
            // The inner join on viewproducts drops coils whose productID has no product there.
            Execute.Sql(@"CREATE ALGORITHM=UNDEFINED DEFINER=`root`@`localhost` SQL SECURITY DEFINER VIEW `viewcoils` AS
SELECT
	C.machineID AS MachineID,
	C.coilID AS CoilID,
	C.coilNumber AS CoilNumber,
	C.selection AS Selection,
	C.spoiledAsOf AS SpoiledAsOf,
	C.capacity As Capacity,
	C.mappedTo as MappedTo,
	BigToInt(COUNT(I.coilNumber)) AS CoilQty,
	P.ProductID as ProductID,
	P.ProductName as ProductName,
	I.inventoryID AS InventoryID
FROM coil C
JOIN viewproducts P ON C.ProductID = P.ProductID
LEFT JOIN inventory I ON I.coilNumber = C.coilNumber AND I.pendingSale = 0
GROUP BY C.coilNumber;");
           
        }

        public override void Down()
        {


        }


    }
}
