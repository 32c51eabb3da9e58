-- Base procedures (migration 2): those the kiosk calls that no later migration creates, with the
-- parameter names the C# passes and the columns it reads.
CREATE PROCEDURE FetchMachineSettings()
BEGIN
SELECT `key`, `value` FROM machinesettings;
END;
CREATE PROCEDURE FetchMachineSettingByKey(in_key VARCHAR(32))
BEGIN
SELECT `value` FROM machinesettings WHERE `key` = in_key;
END;
CREATE PROCEDURE UpdateMachineSettings(in_key VARCHAR(32), in_value VARCHAR(256))
BEGIN
INSERT INTO machinesettings (`key`, `value`) VALUES (in_key, in_value)
ON DUPLICATE KEY UPDATE `value` = in_value;
END;
CREATE PROCEDURE FetchSystemMachineCount()
BEGIN
SELECT COUNT(*) AS Count FROM machine WHERE NOT isDeleted;
END;
CREATE PROCEDURE FetchCustomMachineSettings()
BEGIN
SELECT `key`, `value` FROM custommachinesettings;
END;
CREATE PROCEDURE FetchCustomMachineSettingByKey(in_key VARCHAR(32))
BEGIN
SELECT `value` FROM custommachinesettings WHERE `key` = in_key;
END;
CREATE PROCEDURE UpdateCustomMachineSettingByKey(in_key VARCHAR(32), in_value VARCHAR(256))
BEGIN
INSERT INTO custommachinesettings (`key`, `value`) VALUES (in_key, in_value)
ON DUPLICATE KEY UPDATE `value` = in_value;
END;
CREATE PROCEDURE SetProductPriceByCoil(in_coilNumber VARCHAR(64), in_price DECIMAL(6,2))
BEGIN
UPDATE product P JOIN coil C ON C.productID = P.productID
SET P.price = in_price WHERE C.coilNumber = in_coilNumber;
END;
CREATE PROCEDURE FetchProductAttributes()
BEGIN
SELECT attributeID, attributeName FROM attribute;
END;
CREATE PROCEDURE FetchProductGroupMembersByGroupID(in_groupID INT)
BEGIN
SELECT groupID, productID, qty AS Qty FROM productgroupmember WHERE groupID = in_groupID;
END;
CREATE PROCEDURE FetchProductGroupMemberQty(in_groupID INT, in_productID INT)
BEGIN
SELECT qty AS Qty FROM productgroupmember WHERE groupID = in_groupID AND productID = in_productID;
END;
CREATE PROCEDURE FetchCoilProductIDMap()
BEGIN
SELECT productID AS ProductID, coilNumber AS CoilNumber, machineID AS MachineID FROM coil;
END;
-- Inventory: one row per item in a coil; a sold item leaves the table.
CREATE PROCEDURE MarkInventoryRecordPendingSale(in_inventoryID INT)
BEGIN
UPDATE inventory SET pendingSale = 1 WHERE inventoryID = in_inventoryID;
END;
CREATE PROCEDURE ClearInventoryRecordPendingSale(in_inventoryID INT)
BEGIN
UPDATE inventory SET pendingSale = 0 WHERE inventoryID = in_inventoryID;
END;
CREATE PROCEDURE ClearAllInventoryRecordsPendingSale()
BEGIN
UPDATE inventory SET pendingSale = 0 WHERE pendingSale;
END;
CREATE PROCEDURE MarkInventoryRecordSoldByInventoryID(in_inventoryID INT)
BEGIN
DELETE FROM inventory WHERE inventoryID = in_inventoryID;
END;
CREATE PROCEDURE AddProductByCoil(in_coilNumber VARCHAR(3), in_serialNumber VARCHAR(32))
BEGIN
INSERT INTO inventory (machineID, coilNumber, serialNumber)
SELECT machineID, coilNumber, in_serialNumber FROM coil WHERE coilNumber = in_coilNumber;
END;
CREATE PROCEDURE AddProductToMachineByCoil(in_machineID INT, in_coilNumber VARCHAR(3), in_serialNumber VARCHAR(32))
BEGIN
INSERT INTO inventory (machineID, coilNumber, serialNumber) VALUES (in_machineID, in_coilNumber, in_serialNumber);
END;
CREATE PROCEDURE RemoveInventoryRecordsByCoil(in_coilNumber VARCHAR(3), in_quantity INT)
BEGIN
DELETE FROM inventory WHERE coilNumber = in_coilNumber AND NOT pendingSale LIMIT in_quantity;
END;
CREATE PROCEDURE RemoveInventoryRecordsFromMachineByCoil(in_machineID INT, in_coilNumber VARCHAR(3), in_quantity INT)
BEGIN
DELETE FROM inventory WHERE machineID = in_machineID AND coilNumber = in_coilNumber AND NOT pendingSale LIMIT in_quantity;
END;
CREATE PROCEDURE ZeroInventoryRecordsByCoil(in_coilNumber VARCHAR(3))
BEGIN
DELETE FROM inventory WHERE coilNumber = in_coilNumber;
END;
CREATE PROCEDURE ZeroInventory()
BEGIN
DELETE FROM inventory;
END;
-- Records; events (record type 4) and stock changes (5) are queued for sync like sales (2).
CREATE PROCEDURE AddCoilQty2(CoilNumber VARCHAR(3), ProductName VARCHAR(2048), QtyDelta INT, Quantity INT, ReasonCode INT, UserID INT)
BEGIN
INSERT INTO coilqty (coilNumber, productName, qtyDelta, finalQuantity, reasonCode, userID, changeTime)
VALUES (CoilNumber, ProductName, QtyDelta, Quantity, ReasonCode, UserID, SysDate());
INSERT INTO syncrequest (RecordTypeID, RecordID, RequestTime) VALUES (5, LAST_INSERT_ID(), SysDate());
END;
CREATE PROCEDURE AddEvent(eventTypeID INT, userID INT, exceptionMessage VARCHAR(200))
BEGIN
INSERT INTO `event` (eventTypeID, userID, eventTime, exceptionMessage)
VALUES (eventTypeID, userID, SysDate(), exceptionMessage);
INSERT INTO syncrequest (RecordTypeID, RecordID, RequestTime) VALUES (4, LAST_INSERT_ID(), SysDate());
END;
CREATE PROCEDURE AddTransaction(productID INT, columnNumber INT, price DECIMAL(10,2), tenderTypeID INT,
  cashReceived DECIMAL(10,2), cashDispensed DECIMAL(10,2), cardTransID INT, vendMtr INT, salesMtr DECIMAL(10,2), productName VARCHAR(50))
BEGIN
INSERT INTO vendtransaction (TransTime, ProductID, ColumnNumber, Price, TenderTypeID, CashReceived, CashDispensed,
  CardTransID, VendMtr, SalesMtr, ProductName)
VALUES (SysDate(), productID, columnNumber, price, tenderTypeID, cashReceived, cashDispensed,
  cardTransID, vendMtr, salesMtr, productName);
END;
