/*
 * Builds the product-override layer of the database as a FluentMigrator migration. Up sends raw
 * MySQL that drops and recreates a helper function, views, an effectiveproduct table and stored
 * procedures in the garvira schema. Data flows from product and the currently active
 * productoverride rows into effectiveproduct through UpdateEffectiveProduct, which
 * RefreshEffectiveProduct calls for every product. The product views then read effectiveproduct
 * joined to coil inventory. The fetch, validate and search procedures refresh effectiveproduct
 * first, for all products or for one, and then query those views, so the statement order in Up
 * matters wherever a view selects from another object.
 */
using FluentMigrator;

namespace MigrateGARVIRA {
    /// <summary>
    /// FluentMigrator applies migrations in ascending version order and records each applied
    /// version, so this runs after lower-numbered migrations and is skipped on a database that
    /// already recorded version 7.
    /// </summary>
    [Migration(7)]
    public class ProductOverrideSPs : Migration {
        /// <summary>
        /// Each object is dropped with IF EXISTS before it is created, so Up also succeeds on a
        /// database that already has some of these objects. A view is created only after every
        /// table and view it selects from. Procedures may name objects created later in Up, because
        /// MySQL resolves a procedure's table and view names when it runs, not when it is created.
        /// </summary>
        public override void Up() {
            // Making IsGroup NOT NULL here matches effectiveproduct.IsGroup, which is declared NOT
            // NULL and is filled directly from product.IsGroup by UpdateEffectiveProduct.
            this.Alter.Table("product")
                .AlterColumn("IsGroup")
                    .AsBoolean()
                    .NotNullable();

            // BigToInt must exist before viewonlycoils, viewallproducts, viewproducts and
            // viewcoils are created, because those views call it.
            Execute.Sql("DROP FUNCTION IF EXISTS `garvira`.`BigToInt`");

            // Returns its BIGINT argument as an INTEGER, so the counts and sums in the views come
            // out with an INTEGER type. DETERMINISTIC and NO SQL declare that it reads no tables
            // and gives the same result for the same input.
            Execute.Sql("CREATE FUNCTION `garvira`.`BigToInt`(n BIGINT) RETURNS INTEGER\r\n" +
                "DETERMINISTIC NO SQL\r\n" +
                "BEGIN\r\nRETURN n;\r\nEND");

            // viewsynctodo lists sync requests that have no matching synccomplete row; the LEFT
            // JOIN leaves sc.SyncReqID NULL exactly for those. For example, requests 1, 2 and 3
            // with only 2 completed yield rows 1 and 3.
            Execute.Sql("DROP VIEW IF EXISTS `garvira`.`viewsynctodo`");

            // With SQL SECURITY DEFINER the view runs with the rights of its DEFINER account
            // rather than those of the caller.
            Execute.Sql("CREATE ALGORITHM=UNDEFINED DEFINER=`root`@`localhost` SQL SECURITY DEFINER VIEW `viewsynctodo` AS\r\n"
                + "select\r\n  sr.SyncReqID AS SyncReqID,\r\n  sr.RecordTypeID AS RecordTypeID,\r\n  sr.RecordID AS RecordID,\r\n  sr.RequestTime AS RequestTime\r\n"
                + "from syncrequest sr\r\n"
                + "left join synccomplete sc on sr.SyncReqID = sc.SyncReqID\r\n"
                + "where sc.SyncReqID IS NULL");

            // vieweffectiveoverrides must exist before viewallproductattributes is created, and it
            // is read by UpdateEffectiveProduct each time that procedure runs.
            Execute.Sql("DROP VIEW IF EXISTS `garvira`.`vieweffectiveoverrides`");

            // An override is active when today lies in [effectiveDate, terminationDate] and the
            // current hour lies in [startHour, endHour], all bounds inclusive. A NULL
            // terminationDate, startHour or endHour is replaced by the current value and so never
            // excludes a row. For example, with startHour 9 and endHour 17, a query at 17:40
            // passes because HOUR(NOW()) is 17, and a query at 18:05 fails. The view is evaluated
            // at query time, so results change with the clock.
            Execute.Sql("CREATE ALGORITHM=UNDEFINED DEFINER=`root`@`localhost` SQL SECURITY DEFINER VIEW `vieweffectiveoverrides` AS\r\n"
                + "SELECT * FROM productoverride PO\r\n"
                + "WHERE       PO.effectiveDate <= CURDATE()\r\n"
                + "\tAND COALESCE(PO.terminationDate, CURDATE()) >= CURDATE()\r\n"
                + "\tAND COALESCE(PO.startHour, HOUR(NOW())) <= HOUR(NOW())\r\n"
                + "\tAND COALESCE(PO.endHour, HOUR(NOW())) >= HOUR(NOW())");

            // Dropping effectiveproduct discards every stored row; the table is filled again only
            // when UpdateEffectiveProduct or RefreshEffectiveProduct runs.
            Execute.Sql("DROP TABLE IF EXISTS `garvira`.`effectiveproduct`");

            // effectiveproduct copies the product columns keyed by productID, plus listPrice,
            // which holds the base product price while price holds the overridden one. The two
            // foreign keys require every dropShipID and productCategoryID written here to exist in
            // dropshiptype and productcategory. Creating it after product is altered keeps IsGroup
            // consistent with its source column.
            Execute.Sql("CREATE TABLE `effectiveproduct` (\r\n  `productID` int(11) NOT NULL AUTO_INCREMENT,\r\n  `price` decimal(6,2) DEFAULT '0.00',\r\n  `listPrice` decimal(6,2) DEFAULT '0.00',\r\n  `productName` varchar(2048) DEFAULT NULL,\r\n  `productDescription` varchar(4096) DEFAULT NULL,\r\n  `sku` varchar(32) DEFAULT NULL,\r\n  `productCategoryID` int(11) DEFAULT '0',\r\n  `IsGroup` tinyint(1) NOT NULL,\r\n  `dropShipID` int(11) DEFAULT NULL,\r\n  `maxLifetimeDays` int(11) DEFAULT NULL,\r\n  `isDeleted` tinyint(1) NOT NULL DEFAULT '0',\r\n  `moniker` varchar(100) NOT NULL DEFAULT '',\r\n  PRIMARY KEY (`productID`),\r\n  KEY `FK_effectiveproduct_productcategory` (`productCategoryID`),\r\n  KEY `FK_effectiveproduct_dropShipID_dropshiptype_typeID` (`dropShipID`),\r\n  CONSTRAINT `FK_effectiveproduct_dropShipID_dropshiptype_typeID` FOREIGN KEY (`dropShipID`) REFERENCES `dropshiptype` (`typeID`),\r\n  CONSTRAINT `FK_effectiveproduct_productcategory` FOREIGN KEY (`productCategoryID`) REFERENCES `productcategory` (`productCategoryID`)\r\n) ENGINE=InnoDB AUTO_INCREMENT=3 DEFAULT CHARSET=latin1;");

            // UpdateEffectiveProduct must exist before RefreshEffectiveProduct, the Validate
            // procedures and the fetch procedures are called, since each of them calls it directly
            // or through RefreshEffectiveProduct.
            Execute.Sql("DROP PROCEDURE IF EXISTS `garvira`.`UpdateEffectiveProduct`");

            // Merges one product's active overrides into effectiveproduct. The cursor reads
            // overrides ordered by -priority DESC, which puts the lowest priority number first and
            // NULL priorities last. For each field, COALESCE keeps the first non-NULL value seen,
            // so the lowest-numbered override that sets a field wins it. Example: priority 1 sets
            // name 'A' with NULL price and priority 2 sets name 'B' with price 5.00, giving name
            // 'A' and price 5.00. The flag is checked right after FETCH, so the NOT FOUND fetch is
            // never accumulated. Fields no override sets fall back to product, and the upsert on
            // productID inserts or overwrites the row; an unknown in_productID selects nothing and
            // writes nothing.
            Execute.Sql("CREATE DEFINER=`root`@`localhost` PROCEDURE `UpdateEffectiveProduct`(in_productID int)\r\n" +
                "READS SQL DATA\r\n" +
                "BEGIN\r\n\r\n" +
                "DECLARE myProductName, accProductName TEXT;\r\n" +
                "DECLARE myProductDescription, accProductDescription TEXT;\r\n" +
                "DECLARE myPrice, accPrice DECIMAL(6,2);\r\n" +
                "DECLARE myDropShipID, accDropShipID INTEGER;\r\n\r\n" +
                "DECLARE noMoreRows BOOLEAN;\r\n" +
                "DECLARE numRows INT DEFAULT 0;\r\n\r\n" +
                "DECLARE eo CURSOR FOR\r\n" +
                "SELECT productName, productDescription, price, dropShipID FROM vieweffectiveoverrides\r\n" +
                "WHERE productID = in_productID\r\n" +
                "ORDER BY -priority desc;\r\n\r\n" +
                "DECLARE CONTINUE HANDLER FOR NOT FOUND\r\n" +
                "  SET noMoreRows = TRUE;\r\n\r\n" +
                "SET noMoreRows = FALSE;\r\n" +
                "OPEN eo;\r\n\r\n" +
                "SELECT FOUND_ROWS() into numRows;\r\n\r\n" +
                "theLoop: LOOP\r\n\r\n" +
                "  -- Fetch-into variables MUST NOT match table column names\r\n" +
                "  FETCH eo INTO myProductName, myProductDescription, myPrice, myDropShipID;\r\n\r\n" +
                "  IF noMoreRows THEN\r\n" +
                "    CLOSE eo;\r\n" +
                "    LEAVE theLoop;\r\n" +
                "  END IF;\r\n\r\n" +
                "  SET accProductName = COALESCE(accProductName, myProductName);\r\n" +
                "  SET accProductDescription = COALESCE(accProductDescription, myProductDescription);\r\n" +
                "  SET accPrice = COALESCE(accPrice, myPrice);\r\n" +
                "  SET accDropShipID = COALESCE(accDropShipID, myDropShipID);\r\n\r\n" +
                "END LOOP theLoop;\r\n\r\n" +
                "INSERT INTO effectiveproduct (\r\n" +
                "\tproductID,\r\n" +
                "\tprice,\r\n" +
                "\tlistPrice,\r\n" +
                "\tproductName,\r\n" +
                "\tproductDescription,\r\n" +
                "\tsku,\r\n" +
                "\tproductCategoryID,\r\n" +
                "\tIsGroup,\r\n" +
                "\tdropShipID,\r\n" +
                "\tmaxLifetimeDays,\r\n" +
                "\tisDeleted,\r\n" +
                "\tmoniker\r\n" +
                ")\r\n" +
                "SELECT \tp.productID,\r\n" +
                "\tCOALESCE(accPrice, p.price) AS price,\r\n" +
                "\tp.price AS listPrice,\r\n" +
                "\tCOALESCE(accProductName, p.productName),\r\n" +
                "\tCOALESCE(accProductDescription, p.productDescription),\r\n" +
                "\tp.sku,\r\n" +
                "\tp.productCategoryID,\r\n" +
                "\tp.IsGroup,\r\n" +
                "\tCOALESCE(accDropShipID, p.dropShipID),\r\n" +
                "\tp.maxLifetimeDays,\r\n" +
                "\tp.isDeleted,\r\n" +
                "\tp.moniker\r\n" +
                "FROM product AS p\r\n" +
                "WHERE p.productID = in_productID\r\n" +
                "ON DUPLICATE KEY\r\n" +
                "UPDATE \tprice = VALUES(price),\r\n" +
                "\tlistPrice = VALUES(listPrice),\r\n" +
                "\tproductName = VALUES(productName),\r\n" +
                "\tproductDescription = VALUES(productDescription),\r\n" +
                "\tsku = VALUES(sku),\r\n" +
                "\tproductCategoryID = VALUES(productCategoryID),\r\n" +
                "\tIsGroup = VALUES(IsGroup),\r\n" +
                "\tdropShipID = VALUES(dropShipID),\r\n" +
                "\tmaxLifetimeDays = VALUES(maxLifetimeDays),\r\n" +
                "\tisDeleted = VALUES(isDeleted),\r\n" +
                "\tmoniker = VALUES(moniker);\r\n\r\n" +
                "END");

            // Dropping and recreating RefreshEffectiveProduct here is independent of
            // UpdateEffectiveProduct's definition, since the call inside is resolved when the
            // procedure runs.
            Execute.Sql("DROP PROCEDURE IF EXISTS `garvira`.`RefreshEffectiveProduct`");

            // Walks every productID in product and calls UpdateEffectiveProduct for each, so one
            // call rebuilds the whole table at a cost that grows with the product count. Rows are
            // only inserted or updated here; none are removed. The NOT FOUND handler ends the loop
            // after the last product, and an empty product table ends it on the first fetch.
            Execute.Sql("CREATE DEFINER=`root`@`localhost` PROCEDURE `RefreshEffectiveProduct`()\r\n" +
                "BEGIN \r\n\r\n" +
                "DECLARE myProductID int;\r\n\r\n" +
                "DECLARE noMoreRows BOOLEAN;\r\n" +
                "DECLARE numRows INT DEFAULT 0;\r\n\r\n" +
                "DECLARE prod CURSOR FOR\r\n" +
                "SELECT productID\r\n" +
                "FROM product;\r\n\r\n" +
                "DECLARE CONTINUE HANDLER FOR NOT FOUND\r\n" +
                "  SET noMoreRows = TRUE;\r\n" +
                "SET noMoreRows = FALSE;\r\n\r\n" +
                "OPEN prod;\r\n" +
                "SELECT FOUND_ROWS() into numRows;\r\n\r\n" +
                "theLoop: LOOP\r\n" +
                "  -- Fetch-into variables MUST NOT match table column names\r\n" +
                "  FETCH prod INTO myProductID;\r\n" +
                "  IF noMoreRows THEN\r\n" +
                "    CLOSE prod;\r\n" +
                "    LEAVE theLoop;\r\n" +
                "  END IF;\r\n\r\n" +
                "  CALL UpdateEffectiveProduct(myProductID);\r\n\r\n" +
                "END LOOP theLoop;\r\n\r\n" +
                "END");

            // viewonlycoils is created before viewallproducts and viewproducts because both join
            // to it.
            Execute.Sql("DROP VIEW IF EXISTS `garvira`.`viewonlycoils`");

            // Gives one row per coilNumber with CoilQty, the number of inventory rows for that
            // coil that are not pending sale. The LEFT JOIN keeps coils with no such inventory,
            // and COUNT of the NULL I.coilNumber gives 0 for them. For example, a coil with three
            // inventory rows, one pending sale, has CoilQty 2. InventoryID comes from one of the
            // grouped inventory rows, or is NULL when the coil has none.
            Execute.Sql("CREATE ALGORITHM=UNDEFINED DEFINER=`root`@`localhost` SQL SECURITY DEFINER VIEW `viewonlycoils` AS\r\n"
                + "SELECT\r\n"
                + "\tC.machineID AS MachineID,\r\n"
                + "\tC.coilID AS CoilID,\r\n"
                + "\tC.coilNumber AS CoilNumber,\r\n"
                + "\tC.selection AS Selection,\r\n"
                + "    C.productID As productID,\r\n"
                + "\tBigToInt(COUNT(I.coilNumber)) AS CoilQty,\r\n"
                + "\tC.spoiledAsOf AS SpoiledAsOf,\r\n"
                + "\tI.inventoryID AS InventoryID\r\n"
                + "FROM coil C\r\n"
                + "LEFT JOIN inventory I ON I.coilNumber = C.coilNumber AND I.pendingSale = 0\r\n"
                + "GROUP BY C.coilNumber;");

            // viewallproducts depends on effectiveproduct, viewonlycoils and BigToInt, all created
            // above.
            Execute.Sql("DROP VIEW IF EXISTS `garvira`.`viewallproducts`");

            // Lists every product in effectiveproduct that is not flagged deleted, one row per
            // ProductID, with InventoryCount as the sum of CoilQty over the product's coils, or 0
            // when it has no coil. For example, coils with quantities 3 and 0 give 3. Because it
            // reads effectiveproduct, prices and names reflect the last refresh, not product
            // directly. The lines starting with # are MySQL comments inside the view text and have
            // no effect.
            Execute.Sql("CREATE ALGORITHM=UNDEFINED DEFINER=`root`@`localhost` SQL SECURITY DEFINER\r\n" +
                "VIEW `viewallproducts` AS\r\n" +
                "SELECT \r\n" +
                "    P.productID AS ProductID,\r\n" +
                "    P.productCategoryID AS ProductCategoryID,\r\n" +
                "\tP.SKU,\r\n" +
                "\tP.price AS Price,\r\n" +
                "    P.listPrice as ListPrice,\r\n" +
                "\tP.productName AS ProductName,\r\n" +
                "\tP.ProductDescription AS ProductDescription,\r\n" +
                "\t'N/A' AS CoilNumber,\r\n" +
                "    CASE WHEN C.CoilNumber IS NULL\r\n" +
                "    THEN\r\n" +
                "        BigToInt(0)\r\n" +
                "    ELSE\r\n" +
                "\t\tBigToInt(SUM(C.CoilQty))\r\n" +
                "\tEND AS InventoryCount,\r\n" +
                "\tnull AS InventoryID,\r\n" +
                "\t'N/A' AS SerialNumber,\r\n" +
                "\tC.MachineID,\r\n" +
                "\tPC.CategoryName,\r\n" +
                "\tCOALESCE(P.dropShipID, 0) AS DropShipID,\r\n" +
                "\tP.maxLifetimeDays AS MaxLifetimeDays,\r\n" +
                "\tP.moniker AS Moniker,\r\n" +
                "\tP.IsGroup AS IsGroup\r\n" +
                "FROM effectiveproduct P\r\n" +
                "LEFT JOIN viewonlycoils C ON C.productID = P.productID\r\n" +
                "LEFT JOIN productcategory PC ON P.ProductCategoryID = PC.ProductCategoryID\r\n" +
                "WHERE NOT P.isDeleted\r\n" +
                "#WHERE (C.coilNumber IS NOT NULL OR (COALESCE(PO.dropShipID, P.dropShipID) IS NOT NULL AND COALESCE(PO.dropShipID, P.dropShipID) != 0))\r\n" +
                "#\tAND NOT P.isDeleted\r\n" +
                "GROUP BY P.ProductID;");

            // viewproducts is read by FetchProduct, FetchProductByProductCategoryID,
            // FetchProductCategories, the Validate procedures, SearchProduct and viewcoils.
            Execute.Sql("DROP VIEW IF EXISTS `garvira`.`viewproducts`");

            // Computes the same columns as viewallproducts but keeps only products that can be
            // sold: either at least one coil references the product or its dropShipID is above 0.
            // For example, a product with no coil and dropShipID NULL is dropped, while the same
            // product with dropShipID 2 is kept with InventoryCount 0.
            Execute.Sql("CREATE ALGORITHM=UNDEFINED DEFINER=`root`@`localhost` SQL SECURITY DEFINER\r\n" +
                "VIEW `viewproducts` AS\r\n" +
                "SELECT \r\n" +
                "    P.productID AS ProductID,\r\n" +
                "    P.productCategoryID AS ProductCategoryID,\r\n" +
                "\tP.SKU,\r\n" +
                "\tP.price AS Price,\r\n" +
                "    P.listPrice as ListPrice,\r\n" +
                "\tP.productName AS ProductName,\r\n" +
                "\tP.ProductDescription AS ProductDescription,\r\n" +
                "\t'N/A' AS CoilNumber,\r\n" +
                "    CASE WHEN C.CoilNumber IS NULL\r\n" +
                "    THEN\r\n" +
                "        BigToInt(0)\r\n" +
                "    ELSE\r\n" +
                "\t\tBigToInt(SUM(C.CoilQty))\r\n" +
                "\tEND AS InventoryCount,\r\n" +
                "\tnull AS InventoryID,\r\n" +
                "\t'N/A' AS SerialNumber,\r\n" +
                "\tC.MachineID,\r\n" +
                "\tPC.CategoryName,\r\n" +
                "\tCOALESCE(P.dropShipID, 0) AS DropShipID,\r\n" +
                "\tP.maxLifetimeDays AS MaxLifetimeDays,\r\n" +
                "\tP.moniker AS Moniker,\r\n" +
                "\tP.IsGroup AS IsGroup\r\n" +
                "FROM effectiveproduct P\r\n" +
                "LEFT JOIN viewonlycoils C ON C.productID = P.productID\r\n" +
                "LEFT JOIN productcategory PC ON P.ProductCategoryID = PC.ProductCategoryID\r\n" +
                "WHERE (NOT P.isDeleted) AND (C.coilNumber IS NOT NULL OR COALESCE(P.dropShipID, 0) > 0)\r\n" +
                "GROUP BY P.ProductID;");

            // FetchProduct is a plain wrapper around RefreshEffectiveProduct and viewproducts.
            Execute.Sql("DROP PROCEDURE IF EXISTS `garvira`.`FetchProduct`");

            // Rebuilds effectiveproduct for all products first, so the following SELECT sees
            // overrides that are active at this moment; the SELECT's result set is what callers
            // receive.
            Execute.Sql("CREATE DEFINER=`root`@`localhost` PROCEDURE `FetchProduct`()\r\nBEGIN\r\n" +
                "CALL RefreshEffectiveProduct();\r\n" +
                "SELECT * FROM viewproducts;\r\n" +
                "END");

            // viewcategoryattributes must exist before FetchCategoryAttributesByCategoryID is
            // called.
            Execute.Sql("DROP VIEW IF EXISTS `garvira`.`viewcategoryattributes`");

            // Pairs each categoryattribute row with its attribute name; the inner join drops rows
            // whose attributeID has no attribute row.
            Execute.Sql("CREATE ALGORITHM=UNDEFINED DEFINER=`root`@`localhost` SQL SECURITY DEFINER\r\n" +
                "VIEW `viewcategoryattributes` AS\r\n" +
                "\tselect  `ca`.`categoryID` AS `categoryid`,\r\n" +
                "\t\t`ca`.`attributeID` AS `attributeid`,\r\n" +
                "\t\t`ca`.`value` AS `value`,\r\n" +
                "\t\t`a`.`attributeName` AS `attributeName`\r\n" +
                "\tfrom `categoryattribute` `ca` \r\n" +
                "\tjoin `attribute` `a` on `ca`.`attributeID` = `a`.`attributeID`;");

            // Recreated independently of the view; the view name inside is resolved on each call.
            Execute.Sql("DROP PROCEDURE IF EXISTS `garvira`.`FetchCategoryAttributesByCategoryID`");

            // Returns the name and value of each attribute of one category, sorted by
            // attributeName; an unknown category gives an empty result.
            Execute.Sql("CREATE DEFINER=`root`@`localhost` PROCEDURE `FetchCategoryAttributesByCategoryID`(in_categoryID int)\r\n" +
                "BEGIN \r\n" +
                "SELECT attributeName, value FROM viewcategoryattributes where categoryid = in_categoryID\r\n" +
                "ORDER BY attributeName asc;\r\n" +
                "END;");

            // FetchProductByProductCategoryID depends at run time on RefreshEffectiveProduct,
            // viewproducts, coil, inventory and productcategory.
            Execute.Sql("DROP PROCEDURE IF EXISTS `garvira`.`FetchProductByProductCategoryID`");

            // Refreshes all products, then lists one category's sellable products. InventoryCount
            // is summed per product from a subquery that counts, for each of its coils, the
            // inventory rows on the same coil number and machine that are not pending sale; coils
            // of 2 and 1 such rows give 3. A product with no coil gets a NULL sum. The WHERE
            // repeats the coil-or-drop-ship test that viewproducts already applies.
            Execute.Sql("CREATE DEFINER=`root`@`localhost` PROCEDURE `FetchProductByProductCategoryID`(in_productCategoryID int)\r\n" +
                "BEGIN\r\nCALL RefreshEffectiveProduct();  \r\n" +
                "SELECT P.ProductID, P.Price, P.ListPrice, P.ProductName, P.ProductDescription, P.ProductCategoryID,\r\n" +
                "\tP.SKU, 'N/A' AS CoilNumber,\r\n" +
                "\tSUM((SELECT COUNT(*) FROM inventory I WHERE I.CoilNumber = C.CoilNumber AND I.MachineID = C.MachineID AND I.pendingSale = 0)) AS InventoryCount,\r\n" +
                "\t'N/A' AS InventoryID, 'N/A' AS SerialNumber,\r\n" +
                "\tC.MachineID,\r\n" +
                "\tPC.CategoryName,\r\n" +
                "\tP.DropShipID,\r\n" +
                "\tP.isGroup\r\n" +
                "FROM viewproducts P\r\n" +
                "LEFT JOIN coil C ON P.ProductID = C.ProductID\r\n" +
                "LEFT JOIN productcategory PC ON P.ProductCategoryID = PC.ProductCategoryID\r\n" +
                "WHERE P.ProductCategoryID = in_productCategoryID\r\n" +
                "\tAND ((C.CoilNumber IS NOT NULL) OR COALESCE(DropShipID, 0) > 0)\r\n" +
                "GROUP BY P.ProductID;\r\n" +
                "END;");

            // FetchProductCategories reads product and coil directly, so its coil-based part does
            // not depend on effectiveproduct being fresh.
            Execute.Sql("DROP PROCEDURE IF EXISTS `garvira`.`FetchProductCategories`");

            // Returns the union of three category sets: categories of products assigned to a coil,
            // the direct parents of those categories, and categories of products in viewproducts
            // with DropShipID above 0. Only one parent level is added; a grandparent is not. UNION
            // removes duplicate rows, so a category found by several branches appears once. The
            // drop-ship branch reads viewproducts without a refresh, so it reflects
            // effectiveproduct as last written.
            Execute.Sql("CREATE DEFINER=`root`@`localhost` PROCEDURE `FetchProductCategories`()\r\nBEGIN \r\n" +
                "SELECT * FROM productcategory as pc\r\n" +
                "WHERE pc.ProductCategoryID \r\n" +
                "IN(\r\n" +
                "SELECT pc2.ProductCategoryID FROM productcategory as pc2\r\n" +
                "INNER JOIN \r\n" +
                "(SELECT * FROM productcategory as pc\r\n" +
                "WHERE pc.ProductCategoryID \r\n" +
                "IN (\r\n" +
                "SELECT DISTINCT(P.ProductCategoryID) AS 'ProductCategoryID'\r\n" +
                "FROM product P\r\n" +
                "INNER JOIN coil C ON P.ProductID = C.ProductID\r\n" +
                "LEFT OUTER JOIN productcategory PC ON P.ProductCategoryID = PC.ProductCategoryID\r\n" +
                "GROUP BY P.ProductID\r\n" +
                ")) as pc3 on pc3.parentCategoryID = pc2.productCategoryID\r\n" +
                ")\r\n" +
                "union\r\n" +
                "SELECT * FROM productcategory as pc\r\n" +
                "WHERE pc.ProductCategoryID \r\n" +
                "IN (\r\n" +
                "SELECT DISTINCT(P.ProductCategoryID) AS 'ProductCategoryID'\r\n" +
                "FROM product P\r\n" +
                "INNER JOIN coil C ON P.ProductID = C.ProductID\r\n" +
                "LEFT OUTER JOIN productcategory PC ON P.ProductCategoryID = PC.ProductCategoryID\r\n" +
                "GROUP BY P.ProductID\r\n" +
                ")\r\n" +
                "union\r\n" +
                "SELECT * FROM productcategory as pc\r\n" +
                "WHERE pc.ProductCategoryID \r\n" +
                "IN (\r\n" +
                "SELECT DISTINCT(P.ProductCategoryID) AS 'ProductCategoryID'\r\n" +
                "FROM viewproducts P\r\n" +
                "WHERE P.DropShipID > 0\r\n" +
                "GROUP BY P.ProductID\r\n" +
                ");\r\n" +
                "END;");

            // FetchAllCategories has no dependencies besides productcategory.
            Execute.Sql("DROP PROCEDURE IF EXISTS `garvira`.`FetchAllCategories`");

            // Returns every category regardless of whether any product uses it, unlike
            // FetchProductCategories.
            Execute.Sql("CREATE DEFINER=`root`@`localhost` PROCEDURE `FetchAllCategories`()\r\nBEGIN \r\n" +
                "SELECT * FROM productcategory;\r\n" +
                "END;");

            // ValidateCoil takes coil numbers up to three characters; longer input is truncated or
            // rejected depending on the server's SQL mode.
            Execute.Sql("DROP PROCEDURE IF EXISTS `garvira`.`ValidateCoil`");

            // Returns the coil number, price and name for a coil only when its product is in
            // viewproducts; a coil whose product is deleted or absent from effectiveproduct gives
            // no row. No refresh happens first, so the price is the last one written to
            // effectiveproduct.
            Execute.Sql("CREATE DEFINER=`root`@`localhost` PROCEDURE `ValidateCoil`(in_coilNumber varchar(3))\r\nBEGIN \r\n" +
                "SELECT c.coilNumber, p.price, p.productName  \r\n" +
                "FROM coil c\r\n" +
                "INNER JOIN viewproducts p on c.productID = p.productID\r\n" +
                "WHERE c.coilNumber = in_coilNumber;\r\n" +
                "END;");

            // ValidateProductByCoil reads viewcoils, which is created further down; that works
            // because the name is resolved when the procedure runs.
            Execute.Sql("DROP PROCEDURE IF EXISTS `garvira`.`ValidateProductByCoil`");

            // Finds the product on the coil through viewcoils, refreshes only that product, then
            // returns one row. COUNT(*) without GROUP BY always yields exactly one row, so Valid
            // is 1 or more on a match and 0 with NULL columns otherwise. If no coil matches,
            // myProductID stays NULL, UpdateEffectiveProduct writes nothing, and Valid is 0.
            // InventoryCount is the coil's own CoilQty, not the product total.
            Execute.Sql("CREATE DEFINER=`root`@`localhost` PROCEDURE `ValidateProductByCoil`(in_coilNumber VarChar(3))\r\n" +
                "BEGIN\r\n\r\n" +
                "DECLARE myProductID INTEGER;\r\n\r\n" +
                "SELECT ProductID INTO myProductID\r\n" +
                "FROM viewcoils C\r\n" +
                "WHERE C.coilNumber = in_coilNumber;\r\n\r\n" +
                "CALL UpdateEffectiveProduct(myProductID);\r\n\r\n" +
                "SELECT\tCOUNT(*) AS Valid,\r\n" +
                "\tP.ProductID AS ProductID,\r\n" +
                "\tP.ProductName AS ProductName,\r\n" +
                "\tP.Price AS Price,\r\n" +
                "\tP.ListPrice AS ListPrice,\r\n" +
                "\tC.MachineID AS MachineID,\r\n" +
                "\tC.CoilNumber AS CoilNumber,\r\n" +
                "\tP.productDescription AS ProductDescription,\r\n" +
                "\tP.MaxLifetimeDays AS MaxLifetimeDays,\r\n" +
                "\tP.Moniker AS Moniker,\r\n" +
                "\tP.serialNumber AS SerialNumber,\r\n" +
                "\tP.Sku AS SKU,\r\n" +
                "\tP.ProductCategoryID AS ProductCategoryID, \r\n" +
                "\tP.categoryName AS CategoryName,\r\n" +
                "\tP.DropShipID AS DropShipID,\r\n" +
                "\tC.CoilQty AS InventoryCount,\r\n" +
                "\tC.InventoryID AS InventoryID,\r\n" +
                "    P.IsGroup AS IsGroup\r\n" +
                "FROM viewproducts P\r\n" +
                "JOIN viewonlycoils C ON C.coilNumber = in_coilNumber\r\n" +
                "WHERE P.ProductID = myProductID;\r\n\r\n" +
                "END");

            // ValidateProductByProductID needs no coil lookup, so it refreshes the requested
            // product directly.
            Execute.Sql("DROP PROCEDURE IF EXISTS `garvira`.`ValidateProductByProductID`");

            // Refreshes one product, then returns one row describing it and a chosen coil. The
            // subquery picks the coil with the smallest non-zero CoilQty and ranks empty coils
            // after all others. For example, coils holding 0, 2 and 5 pick the one with 2; if all
            // are 0 an empty coil is picked. A product with no coil keeps NULL coil columns,
            // CoilQty 0 and coilOrder 10000. InventoryCount sums CoilQty over all the product's
            // coils. Valid is 0 when the product is not in viewproducts.
            Execute.Sql("CREATE DEFINER=`root`@`localhost` PROCEDURE `ValidateProductByProductID`(in_productID int)\r\n" +
                "BEGIN\r\n\r\n" +
                "CALL UpdateEffectiveProduct(in_productID);\r\n\r\n" +
                "SELECT\tCOUNT(*) AS Valid,\r\n" +
                "\tP.ProductID AS ProductID,\r\n" +
                "\tP.ProductName AS ProductName,\r\n" +
                "\tP.Price AS Price,\r\n" +
                "\tP.ListPrice AS ListPrice,\r\n" +
                "\tC.MachineID AS MachineID,\r\n" +
                "\tC.CoilNumber AS CoilNumber,\r\n" +
                "\tCOALESCE(C.CoilQty, 0) AS CoilQty,\r\n" +
                "    # select coils with lowest inventory level first (older stock)\r\n" +
                "    # but always prefer coils with non-zero inventory\r\n" +
                "    # 10,000 seemed like a sufficiently high number to move stuff out of way. \r\n" +
                "    CASE\r\n" +
                "        WHEN C.CoilQty IS NULL THEN 10000\r\n" +
                "        WHEN C.CoilQty = 0 THEN 9999\r\n" +
                "        ELSE C.CoilQty\r\n" +
                "    END AS coilOrder,\r\n" +
                "\tP.productDescription AS ProductDescription,\r\n" +
                "\tP.MaxLifetimeDays AS MaxLifetimeDays,\r\n" +
                "\tP.Moniker AS Moniker,\r\n" +
                "\tP.serialNumber AS SerialNumber,\r\n" +
                "\tP.Sku AS SKU,\r\n" +
                "\tP.ProductCategoryID AS ProductCategoryID, \r\n" +
                "\tP.categoryName AS CategoryName,\r\n" +
                "\tP.DropShipID AS DropShipID,\r\n" +
                "\t(SELECT BigToInt(SUM(C3.CoilQty)) FROM viewonlycoils C3 WHERE C3.ProductID = P.ProductID) AS InventoryCount,\r\n" +
                "\tC.InventoryID AS InventoryID,\r\n" +
                "\tP.IsGroup AS IsGroup\r\n" +
                "FROM viewproducts P\r\n" +
                "LEFT JOIN viewonlycoils C ON C.CoilID = (SELECT C2.CoilID FROM viewonlycoils C2 WHERE C2.ProductID = P.ProductID\r\n" +
                "    ORDER BY CASE WHEN C2.CoilQty = 0 THEN 9999 ELSE C2.CoilQty END ASC LIMIT 1)\r\n" +
                "WHERE P.productID = in_productID\r\n" +
                "ORDER BY coilOrder asc\r\n" +
                "LIMIT 1\r\n;\r\n\r\n" +
                "END;");

            // ValidateProductBySelection accepts selection codes up to five characters.
            Execute.Sql("DROP PROCEDURE IF EXISTS `garvira`.`ValidateProductBySelection`");

            // Finds the product at a selection through viewcoils, refreshes only that product,
            // then returns one row with the coil at that selection. As in the coil variant,
            // COUNT(*) makes the result a single row and Valid is 0 when nothing matches, with
            // myProductID left NULL so no refresh is written.
            Execute.Sql("CREATE DEFINER=`root`@`localhost` PROCEDURE `ValidateProductBySelection`(in_selection varchar(5))\r\n" +
                "BEGIN\r\n\r\n" +
                "DECLARE myProductID INTEGER;\r\n\r\n" +
                "SELECT ProductID INTO myProductID\r\n" +
                "FROM viewcoils C\r\n" +
                "WHERE C.selection = in_selection;\r\n\r\n" +
                "CALL UpdateEffectiveProduct(myProductID);\r\n\r\n" +
                "SELECT\tCOUNT(*) AS Valid,\r\n" +
                "\tP.ProductID AS ProductID,\r\n" +
                "\tP.ProductName AS ProductName,\r\n" +
                "\tP.Price AS Price,\r\n" +
                "\tP.ListPrice AS ListPrice,\r\n" +
                "\tC.MachineID AS MachineID,\r\n" +
                "\tC.CoilNumber AS CoilNumber,\r\n" +
                "\tP.productDescription AS ProductDescription,\r\n" +
                "\tP.MaxLifetimeDays AS MaxLifetimeDays,\r\n" +
                "\tP.Moniker AS Moniker,\r\n" +
                "\tP.serialNumber AS SerialNumber,\r\n" +
                "\tP.Sku AS SKU,\r\n" +
                "\tP.ProductCategoryID AS ProductCategoryID, \r\n" +
                "\tP.categoryName AS CategoryName,\r\n" +
                "\tP.DropShipID AS DropShipID,\r\n" +
                "\tC.CoilQty AS InventoryCount,\r\n" +
                "\tC.InventoryID AS InventoryID,\r\n" +
                "    P.IsGroup AS IsGroup\r\n" +
                "FROM viewproducts P\r\n" +
                "JOIN viewonlycoils C ON C.ProductID = P.ProductID\r\n" +
                "WHERE C.selection = in_selection;\r\n" +
                "END;");

            // viewcoils must be created after viewproducts, because a view's sources have to exist
            // when the view is created.
            Execute.Sql("DROP VIEW IF EXISTS `garvira`.`viewcoils`");

            // Matches viewonlycoils but adds ProductName and uses an inner join to viewproducts,
            // so coils whose product is not sellable or is missing from effectiveproduct are left
            // out. CoilQty again counts the coil's inventory rows that are not pending sale, 0
            // when there are none.
            Execute.Sql("CREATE ALGORITHM=UNDEFINED DEFINER=`root`@`localhost` SQL SECURITY DEFINER VIEW `viewcoils` AS\r\n" +
                "SELECT\r\n" +
                "\tC.machineID AS MachineID,\r\n" +
                "\tC.coilID AS CoilID,\r\n" +
                "\tC.coilNumber AS CoilNumber,\r\n" +
                "\tC.selection AS Selection,\r\n" +
                "\tP.ProductID as ProductID,\r\n" +
                "\tP.ProductName as ProductName,\r\n" +
                "\tBigToInt(COUNT(I.coilNumber)) AS CoilQty,\r\n" +
                "\tC.spoiledAsOf AS SpoiledAsOf,\r\n" +
                "\tI.inventoryID AS InventoryID\r\n" +
                "FROM coil C\r\n" +
                "JOIN viewproducts P ON C.ProductID = P.ProductID\r\n" +
                "LEFT JOIN inventory I ON I.coilNumber = C.coilNumber AND I.pendingSale = 0\r\n" +
                "GROUP BY C.coilNumber;");

            // AddSalesTransactionDetail stands apart from the override logic and touches only
            // salestransactiondetail.
            Execute.Sql("DROP PROCEDURE IF EXISTS `garvira`.`AddSalesTransactionDetail`");

            // Inserts one sale line. In the column list the names refer to salestransactiondetail
            // columns, and in VALUES they refer to the parameters. The inserted row must satisfy
            // whatever keys and constraints that table has, or the call fails.
            Execute.Sql("CREATE DEFINER=`root`@`localhost` PROCEDURE `AddSalesTransactionDetail`(transID int, productID int,\r\n" +
                "\tmachineColumn int, isDropShip bit, price decimal(10, 2), qty int, productName varchar(2048), shipOrderId int)\r\n" +
                "BEGIN\r\n" +
                "\tinsert into salestransactiondetail (TransID, ProductID,\r\n" +
                "\t\tMachineColumn, IsDropShip, Price, Qty, ProductName, ShipOrderID)\r\n" +
                "\tvalues\r\n" +
                "\t(transID, productID,\r\n" +
                "\t\tmachineColumn, isDropShip, price, qty, productName, shipOrderId);\r\n" +
                "\t\r\n" +
                "END");

            // viewallproductattributes depends on vieweffectiveoverrides,
            // productoverrideattribute, productattribute and attribute.
            Execute.Sql("DROP VIEW IF EXISTS `garvira`.`viewallproductattributes`");

            // Collects every attribute value a product could take: one row per attribute of each
            // currently active override, carrying that override's priority, plus the base
            // productattribute rows with NULL priority. UNION removes rows that are identical in
            // all columns. The ORDER BY sorts by product, attribute and then priority with NULL
            // last.
            Execute.Sql("CREATE ALGORITHM=UNDEFINED DEFINER=`root`@`localhost` SQL SECURITY DEFINER VIEW `viewallproductattributes` AS\r\n" +
                "SELECT\r\n" +
                "\tPO.productID as productID,\r\n" +
                    "        PO.productOverrideID as productOverrideID,\r\n" +
                "\tPOA.attributeID as attributeID,\r\n" +
                "\tPOA.value as value,\r\n" +
                "\tPO.priority as priority,\r\n" +
                "\tA.attributeName as attributeName\r\n" +
                "FROM productoverrideattribute POA\r\n" +
                "JOIN vieweffectiveoverrides PO on PO.productOverrideID = POA.productOverrideID\r\n" +
                "JOIN attribute A on POA.attributeID = A.attributeID\r\n" +
                "UNION\r\n" +
                "SELECT PA.productID, NULL as productOverrideID, PA.attributeID, PA.value, NULL as priority, A.attributeName as attributeName\r\n" +
                "FROM productattribute PA\r\n" +
                "JOIN attribute A on PA.attributeID = A.attributeID\r\n" +
                "ORDER BY productID asc, attributeID asc, -priority desc;");

            // viewattributepriority must follow viewallproductattributes and precede
            // viewproductattributes.
            Execute.Sql("DROP VIEW IF EXISTS `garvira`.`viewattributepriority`");

            // For each product and attribute, MIN ignores NULL, so topPriority is the lowest
            // priority among active overrides, or NULL when only base values exist. Example:
            // overrides at priorities 3 and 1 and a base value give topPriority 1.
            Execute.Sql("CREATE ALGORITHM=UNDEFINED DEFINER=`root`@`localhost` SQL SECURITY DEFINER VIEW `viewattributepriority` AS\r\n" +
                "SELECT vpa.productID, vpa.attributeID, min(vpa.priority) as topPriority\r\n" +
                "   FROM viewallproductattributes vpa\r\n" +
                "   GROUP BY vpa.productID, vpa.attributeID;");

            // viewproductattributes is the only source used by FetchProductAttributesByProductID
            // and SearchProduct.
            Execute.Sql("DROP VIEW IF EXISTS `garvira`.`viewproductattributes`");

            // Resolves each attribute to its winning value: the rows whose priority equals
            // topPriority, or all rows when topPriority is NULL, which then are only base values.
            // Example: base 'red', override priority 2 'blue' and priority 1 'green' give 'green'.
            // The lowest priority number wins here as it does in UpdateEffectiveProduct.
            Execute.Sql("CREATE ALGORITHM=UNDEFINED DEFINER=`root`@`localhost` SQL SECURITY DEFINER VIEW `viewproductattributes` AS\r\n" +
                "SELECT vpa2.productID, vpa2.attributeID, vpa2.attributeName, vpa2.value\r\n" +
                "FROM viewattributepriority AS sq\r\n" +
                "JOIN viewallproductattributes AS vpa2\r\n" +
                "  ON \t  vpa2.productID = sq.productID\r\n" +
                "      AND vpa2.attributeID = sq.attributeID\r\n" +
                "      AND ((sq.topPriority = vpa2.priority) OR (sq.topPriority IS NULL))\r\n" +
                "ORDER BY attributeName asc;");

            // FetchProductAttributesByProductID is a thin filter over viewproductattributes.
            Execute.Sql("DROP PROCEDURE IF EXISTS `garvira`.`FetchProductAttributesByProductID`");

            // Returns the resolved attributes of one product; the view's ordering by attributeName
            // is the only ordering applied. An unknown product gives an empty result.
            Execute.Sql("CREATE DEFINER=`root`@`localhost` PROCEDURE `FetchProductAttributesByProductID`(in_productID int)\r\n" +
                "BEGIN\r\n" +
                " \r\n" +
                "SELECT vpa.productID, vpa.attributeID, vpa.attributeName, vpa.value\r\n" +
                "FROM viewproductattributes AS vpa\r\n" +
                "WHERE vpa.productID = in_productID;\r\n\r\n" +
                "END");

            // SearchProduct refreshes all products first, so filtering runs on current overrides.
            // Each key is compared with LIKE against the numeric AttributeID, not the attribute
            // name. The UNION adds categories whose name matches the same pattern and whose
            // description matches in_value1, returned as negated IDs so they cannot collide with
            // product IDs; category 4 comes back as -4. UNION removes duplicate IDs across both
            // parts.
            Execute.Sql("DROP PROCEDURE IF EXISTS `garvira`.`SearchProduct`");

            // A product must match the name pattern and all ten key/value LIKE pairs. Callers pass
            // '%' for any pair that should not filter; such a pair also passes a product with no
            // attributes.
            Execute.Sql("CREATE DEFINER=`root`@`localhost` PROCEDURE `SearchProduct`(in_productNameSearchString varchar(100), in_key1 varchar(100), in_value1 varchar(100), in_key2 varchar(100), in_value2 varchar(100), in_key3 varchar(100), in_value3 varchar(100), in_key4 varchar(100), in_value4 varchar(100), in_key5 varchar(100), in_value5 varchar(100), in_key6 varchar(100), in_value6 varchar(100), in_key7 varchar(100), in_value7 varchar(100), in_key8 varchar(100), in_value8 varchar(100), in_key9 varchar(100), in_value9 varchar(100), in_key10 varchar(100), in_value10 varchar(100))\r\n" +
                "BEGIN\r\n\r\n" +
                "CALL RefreshEffectiveProduct();\r\n" +
                " \r\n" +
                "SELECT P.ProductID FROM viewproducts P\r\n" +
                "WHERE P.ProductName LIKE in_productNameSearchString\r\n" +
                "AND (in_key1 = '%' AND in_value1 = '%' OR P.ProductID IN (SELECT PA.ProductID FROM viewproductattributes PA WHERE PA.AttributeID LIKE in_key1 AND PA.Value LIKE in_value1))\r\n" +
                "AND (in_key2 = '%' AND in_value2 = '%' OR P.ProductID IN (SELECT PA.ProductID FROM viewproductattributes PA WHERE PA.AttributeID LIKE in_key2 AND PA.Value LIKE in_value2))\r\n" +
                "AND (in_key3 = '%' AND in_value3 = '%' OR P.ProductID IN (SELECT PA.ProductID FROM viewproductattributes PA WHERE PA.AttributeID LIKE in_key3 AND PA.Value LIKE in_value3))\r\n" +
                "AND (in_key4 = '%' AND in_value4 = '%' OR P.ProductID IN (SELECT PA.ProductID FROM viewproductattributes PA WHERE PA.AttributeID LIKE in_key4 AND PA.Value LIKE in_value4))\r\n" +
                "AND (in_key5 = '%' AND in_value5 = '%' OR P.ProductID IN (SELECT PA.ProductID FROM viewproductattributes PA WHERE PA.AttributeID LIKE in_key5 AND PA.Value LIKE in_value5))\r\n" +
                "AND (in_key6 = '%' AND in_value6 = '%' OR P.ProductID IN (SELECT PA.ProductID FROM viewproductattributes PA WHERE PA.AttributeID LIKE in_key6 AND PA.Value LIKE in_value6))\r\n" +
                "AND (in_key7 = '%' AND in_value7 = '%' OR P.ProductID IN (SELECT PA.ProductID FROM viewproductattributes PA WHERE PA.AttributeID LIKE in_key7 AND PA.Value LIKE in_value7))\r\n" +
                "AND (in_key8 = '%' AND in_value8 = '%' OR P.ProductID IN (SELECT PA.ProductID FROM viewproductattributes PA WHERE PA.AttributeID LIKE in_key8 AND PA.Value LIKE in_value8))\r\n" +
                "AND (in_key9 = '%' AND in_value9 = '%' OR P.ProductID IN (SELECT PA.ProductID FROM viewproductattributes PA WHERE PA.AttributeID LIKE in_key9 AND PA.Value LIKE in_value9))\r\n" +
                "AND (in_key10 = '%' AND in_value10 = '%' OR P.ProductID IN (SELECT PA.ProductID FROM viewproductattributes PA WHERE PA.AttributeID LIKE in_key10 AND PA.Value LIKE in_value10))\r\n" +
                "UNION\r\n" +
                "SELECT ProductCategoryID *-1 AS ProductID FROM productcategory WHERE categoryName LIKE in_productNameSearchString AND CategoryDescription LIKE in_value1;\r\n" +
                "END");
        }

        /// <summary>
        /// Down is empty, so rolling back this migration leaves every object that Up created or
        /// changed in place.
        /// </summary>
        public override void Down() {
        }
    }
}
