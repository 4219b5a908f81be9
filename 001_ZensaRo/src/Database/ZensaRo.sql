-- The tables ZensaRo reads and writes on the customer's accounting database, in SQL Server type
-- names that SQLite also runs (the portal stand-in in stubs/Portal makes its database from this).
CREATE TABLE PrFile (PrFileId INT PRIMARY KEY, EmpNbr VARCHAR(10) NOT NULL, PassCode VARCHAR(10) NOT NULL);
CREATE TABLE BarCodeDBVersion (DBVersion INT NOT NULL);
INSERT INTO BarCodeDBVersion (DBVersion) VALUES (8066);
CREATE TABLE GALTEZADevices (DeviceId INT PRIMARY KEY, DeviceName VARCHAR(50) NOT NULL);
CREATE TABLE GALTEZADeviceProduct (ID INT PRIMARY KEY, ProductID INT NOT NULL, DeviceID INT NULL,
    DeviceCode VARCHAR(50) NOT NULL, DeviceGuid UNIQUEIDENTIFIER NULL, ProductActive BIT NULL,
    RegistrationDate DATETIME NULL);
CREATE TABLE Inventor (InventorId INT PRIMARY KEY, Code VARCHAR(20) NOT NULL, Name VARCHAR(50) NULL,
    Description VARCHAR(100) NULL, Type CHAR(1) NULL, UnitText VARCHAR(10) NULL, SuppressQtyCheck BIT NULL,
    BaseQty DECIMAL(18,4) NULL, BaseAmt DECIMAL(18,2) NULL);
CREATE TABLE GLAccts (AutoIncrementID INT PRIMARY KEY, AcctNbr VARCHAR(30) NOT NULL, AcctName VARCHAR(60) NOT NULL);
CREATE TABLE Equipmen (EquipmenId INT PRIMARY KEY, Code VARCHAR(20) NOT NULL, Name VARCHAR(50) NOT NULL);
CREATE TABLE WorkOrde (WONbr INT PRIMARY KEY, DescriptionOfWork VARCHAR(100) NOT NULL);
CREATE TABLE WOLine (WONbr INT NOT NULL, WOLineNbr INT NOT NULL, Notes VARCHAR(100) NULL);
CREATE TABLE POHeader (POHeaderId INT PRIMARY KEY, PONbr VARCHAR(20) NOT NULL);
CREATE TABLE POLines (POLinesId INT PRIMARY KEY, POHeaderId INT NOT NULL, InventorId INT NOT NULL,
    Quantity DECIMAL(18,4) NULL, PriceEach DECIMAL(18,4) NULL);
CREATE TABLE BarCodeTrans (BarCodeTransId INTEGER PRIMARY KEY, EffDate DATETIME NOT NULL, TransType INT NOT NULL,
    RefType INT NULL, RefValueOne INT NULL, RefValueTwo INT NULL, InvCodeId INT NULL, WOLine INT NULL,
    Quantity DECIMAL(18,4) NULL, Rate DECIMAL(18,4) NULL, Amount DECIMAL(18,4) NULL, MappingCode VARCHAR(50) NULL,
    UserId INT NOT NULL, DeviceId INT NOT NULL);
