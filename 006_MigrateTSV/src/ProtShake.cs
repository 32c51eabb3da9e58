/*
 * Adds four cleaning and service event types and redefines viewproducts, as version 17. The events
 * go through a helper that skips any ID already present, so rerunning Up adds no duplicates.
 */
using System;
using System.Linq;
using FluentMigrator;

namespace MigrateTSV
{
    [Migration(17)]
    public class ProtShake : Migration
    {
        /// <summary>
        /// Single quotes in the text are doubled so the value stays inside its SQL literal. The
        /// SELECT FROM (SELECT ...) AS tmp WHERE NOT EXISTS form inserts the row only when no
        /// eventtype row already has that ID.
        /// </summary>
        void AddEvent(int eventTypeId, string eventType)
        {
            eventType = eventType.Replace("'", "''");

            Execute.Sql(
@"INSERT INTO eventtype (EventTypeId, Type)
SELECT * FROM (SELECT " + eventTypeId + ", '" + eventType + @"') AS tmp
WHERE NOT EXISTS (
    SELECT eventTypeId FROM eventtype WHERE eventTypeId = " + eventTypeId + @"
) LIMIT 1;
");
        }

        /// <summary>
        /// Quotes and escapes both strings, then joins the parts. For example, typeId 2 with the
        /// name Can't produces the list 2, 'Can''t', followed by the quoted description.
        /// </summary>
        void AddDropShipType(int typeId, string typeName, string description)
        {
            typeName = "'" + typeName.Replace("'", "''") + "'";
            description = "'" + description.Replace("'", "''") + "'";

            string values = string.Join(", ", new string[]{typeId.ToString(),typeName, description  });

            Execute.Sql(
@"INSERT INTO dropshiptype (typeId, type, description)
SELECT * FROM (SELECT " + values + @") AS tmp
WHERE NOT EXISTS (
    SELECT type FROM dropshiptype WHERE type = " + typeId + @"
) LIMIT 1;
");
        }

        public override void Up()
        {
            AddEvent(7000, "Cleaning started");
            AddEvent(7001, "Cleaning completed");
            AddEvent(7002, "Out of service");
            AddEvent(7003, "In service");

            Execute.Sql("DROP VIEW IF EXISTS `tsv`.`viewproducts`");


            // Returns one row per product. InventoryCount is the sum of CoilQty across the
            // product's coils, so coils holding 4 and 6 give 10, and it is 0 when there is no
            // coil. A product is listed if it is not deleted and has a coil or a dropShipID above
            // 0, or if it is a group, whether deleted or not.
            Execute.Sql(
@"CREATE ALGORITHM=UNDEFINED DEFINER=`root`@`localhost` SQL SECURITY DEFINER
VIEW `viewproducts` AS
SELECT 
    P.productID AS ProductID,
    P.productCategoryID AS ProductCategoryID,
	P.SKU,
	P.price AS Price,
    P.listPrice as ListPrice,
	P.productName AS ProductName,
	P.ProductDescription AS ProductDescription,
	'N/A' AS CoilNumber,
    CASE WHEN C.CoilNumber IS NULL
    THEN
        BigToInt(0)
    ELSE
		BigToInt(SUM(C.CoilQty))
	END AS InventoryCount,
	null AS InventoryID,
	'N/A' AS SerialNumber,
	C.MachineID,
	PC.CategoryName,
	COALESCE(P.dropShipID, 0) AS DropShipID,
	P.maxLifetimeDays AS MaxLifetimeDays,
	P.moniker AS Moniker,
	P.IsGroup AS IsGroup
FROM effectiveproduct P
LEFT JOIN viewonlycoils C ON C.productID = P.productID
LEFT JOIN productcategory PC ON P.ProductCategoryID = PC.ProductCategoryID
where (((not(P.isDeleted)) and ((C.CoilNumber is not null) or (coalesce(P.dropShipID,0) > 0))) or (P.IsGroup = 1))
GROUP BY P.ProductID;"
);
        }

        public override void Down()
        {
        }

    }
}
