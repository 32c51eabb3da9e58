-- Base schema (migration 1): the tables migrations 4..26 alter or read, and those the kiosk's
-- own procedures write. Keys are signed INT, tables InnoDB, so the foreign keys of migration 5 hold.
CREATE TABLE machine (
  machineID INT NOT NULL PRIMARY KEY,
  machineName VARCHAR(50) NOT NULL DEFAULT '',
  isDeleted BOOLEAN NOT NULL DEFAULT 0
);
CREATE TABLE machinesettings (
  `key` VARCHAR(32) NOT NULL PRIMARY KEY,
  `value` VARCHAR(256)
);
CREATE TABLE custommachinesettings (
  `key` VARCHAR(32) NOT NULL PRIMARY KEY,
  `value` VARCHAR(256)
);
CREATE TABLE productcategory (
  productCategoryID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  categoryName VARCHAR(100) NOT NULL,
  categoryDescription VARCHAR(256) NOT NULL DEFAULT '',
  parentCategoryID INT NULL
);
CREATE TABLE product (
  productID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  productName VARCHAR(2048) NOT NULL,
  productDescription VARCHAR(4096) NULL,
  price DECIMAL(6,2) NOT NULL DEFAULT 0,
  sku VARCHAR(32) NULL,
  productCategoryID INT NULL,
  IsGroup BOOLEAN NOT NULL DEFAULT 0
);
CREATE TABLE productgroupmember (
  groupID INT NOT NULL,
  productID INT NOT NULL,
  qty INT NOT NULL DEFAULT 1,
  PRIMARY KEY (groupID, productID)
);
CREATE TABLE attribute (
  attributeID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  attributeName VARCHAR(100) NOT NULL
);
CREATE TABLE productattribute (
  productID INT NOT NULL,
  attributeID INT NOT NULL,
  value VARCHAR(254) NOT NULL,
  PRIMARY KEY (productID, attributeID)
);
CREATE TABLE coil (
  coilNumber VARCHAR(10) NOT NULL,
  machineID INT NOT NULL,
  capacity INT NOT NULL,
  productID INT NOT NULL,
  selection VARCHAR(5) NULL,
  PRIMARY KEY (coilNumber, machineID)
);
CREATE TABLE inventory (
  inventoryID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  machineID INT NOT NULL,
  coilNumber VARCHAR(10) NOT NULL,
  serialNumber VARCHAR(32) NULL,
  pendingSale BOOLEAN NOT NULL DEFAULT 0
);
CREATE TABLE coilqty (
  coilQtyID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  coilNumber VARCHAR(10) NOT NULL,
  productName VARCHAR(2048) NULL,
  qtyDelta INT NOT NULL,
  userID INT NULL,
  changeTime DATETIME NOT NULL
);
CREATE TABLE recordtype (
  RecordTypeID INT NOT NULL PRIMARY KEY,
  RecordType VARCHAR(50) NOT NULL
);
CREATE TABLE syncrequest (
  SyncReqID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  RecordTypeID INT NOT NULL,
  RecordID INT NOT NULL,
  RequestTime DATETIME NOT NULL
);
CREATE TABLE synccomplete (
  SyncReqID INT NOT NULL PRIMARY KEY,
  CompleteTime DATETIME NOT NULL
);
CREATE TABLE eventtype (
  EventTypeID INT NOT NULL PRIMARY KEY,
  Type VARCHAR(100) NOT NULL
);
CREATE TABLE `event` (
  eventID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  eventTypeID INT NOT NULL,
  userID INT NULL,
  eventTime DATETIME NOT NULL,
  exceptionMessage VARCHAR(200) NULL
);
CREATE TABLE cardtransaction (
  CardTransID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  TransTime DATETIME NOT NULL,
  TenderTypeID INT NOT NULL,
  CardNumber VARCHAR(4) NULL,
  AuthTransAmount DECIMAL(10,2) NOT NULL,
  IsApproved BOOLEAN NOT NULL,
  AuthTransactionID INT NOT NULL
);
CREATE TABLE cardsettlerequest (
  CardSettleReqID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  AuthTransactionID INT NOT NULL,
  TransactionAmount DECIMAL(10,2) NOT NULL,
  CardTransID INT NOT NULL,
  RequestTime DATETIME NOT NULL
);
CREATE TABLE cardsettletransaction (
  SettleTransactionID INT NOT NULL,
  CardTransID INT NOT NULL,
  SettleTime DATETIME NOT NULL
);
CREATE TABLE coupon (
  CouponID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  CouponCode VARCHAR(50) NOT NULL,
  StartDate DATETIME NOT NULL,
  EndDate DATETIME NOT NULL
);
CREATE TABLE salestransaction (
  TransID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  TransTime DATETIME NOT NULL,
  TransAmount DECIMAL(10,2) NOT NULL,
  TenderTypeID INT NOT NULL,
  CashReceived DECIMAL(10,2) NULL,
  CashDispensed DECIMAL(10,2) NULL,
  CardTransID INT NULL,
  CouponID INT NULL,
  DiscountAmount DECIMAL(10,2) NULL,
  CustomerID INT NULL,
  ShopperID INT NULL
);
CREATE TABLE salestransactiondetail (
  TransDetailID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  TransID INT NOT NULL,
  ProductID INT NOT NULL,
  MachineColumn INT NULL,
  IsDropShip BOOLEAN NOT NULL DEFAULT 0,
  Price DECIMAL(10,2) NOT NULL,
  Qty INT NOT NULL,
  ProductName VARCHAR(2048) NULL
);
CREATE TABLE vendtransaction (
  VendTransID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  TransTime DATETIME NOT NULL,
  ProductID INT NOT NULL,
  ColumnNumber INT NOT NULL,
  Price DECIMAL(10,2) NOT NULL,
  TenderTypeID INT NOT NULL,
  CashReceived DECIMAL(10,2) NOT NULL,
  CashDispensed DECIMAL(10,2) NOT NULL,
  CardTransID INT NOT NULL,
  VendMtr INT NOT NULL,
  SalesMtr DECIMAL(10,2) NOT NULL,
  ProductName VARCHAR(50) NULL
);
CREATE TABLE shopper (
  shopperID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  shopperName VARCHAR(100) NOT NULL,
  secret VARCHAR(256) NOT NULL DEFAULT '',
  emailAddress VARCHAR(200) NULL,
  isDeleted BOOLEAN NOT NULL DEFAULT 0,
  lastName VARCHAR(100) NULL,
  firstName VARCHAR(100) NULL,
  middleName VARCHAR(100) NULL
);
-- The views of migrations 7, 17 and 24 call BigToInt in this database.
CREATE FUNCTION BigToInt(n BIGINT) RETURNS INT DETERMINISTIC
BEGIN
RETURN n;
END;
