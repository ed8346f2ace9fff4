-- Agency database ("Sejour"): the tables and columns that the integration reads and marks.
CREATE TABLE Operator (RecId int IDENTITY(1,1) PRIMARY KEY, OperatorCode varchar(20) NOT NULL, OperatorName varchar(100) NOT NULL);
CREATE TABLE SubRegion (RecId int IDENTITY(1,1) PRIMARY KEY, Code varchar(20) NOT NULL);
CREATE TABLE Region (RecId int IDENTITY(1,1) PRIMARY KEY, SubRegionId int NOT NULL);
CREATE TABLE Hotel (RecId int IDENTITY(1,1) PRIMARY KEY, HotelCode varchar(20) NOT NULL, Region int NOT NULL, TransferRegion int NOT NULL);
CREATE TABLE Currency (RecId int IDENTITY(1,1) PRIMARY KEY, CurencyCode varchar(5) NOT NULL);
CREATE TABLE Contract (RecId int IDENTITY(1,1) PRIMARY KEY);
CREATE TABLE Reservation (RecId int IDENTITY(1,1) PRIMARY KEY, OperatorId int NOT NULL);
CREATE TABLE ReservationDetail (RecId int IDENTITY(1,1) PRIMARY KEY, ReservationId int NOT NULL, HotelId int NOT NULL,
    BuyInvoiceHotel int NOT NULL DEFAULT 0, BuyHotelId int, BuyOperatorId int, BuyInvContractId int,
    SaleInvoiceHotel int NOT NULL DEFAULT 0, SaleOperatorId int, CheckinDate datetime NOT NULL, CheckOutDate datetime NOT NULL,
    Adult int NOT NULL DEFAULT 0, ReservationType int NOT NULL DEFAULT 0, Balloon int NOT NULL DEFAULT 0);
CREATE TABLE Packet (RecId int IDENTITY(1,1) PRIMARY KEY, PacketType int, BuySale int, PayPercent decimal(18,2));
CREATE TABLE ResDailyDetail (ResDetailId int NOT NULL, PacketId int);
CREATE TABLE OnlyTransfer (RecId int IDENTITY(1,1) PRIMARY KEY, OperatorId int NOT NULL, BeginDate datetime NOT NULL, EndDate datetime NOT NULL);
CREATE TABLE InvoiceCalcControl (RecId int IDENTITY(1,1) PRIMARY KEY, ResDetailId int, CurrencyId int,
    BuySale int NOT NULL, ServiceType int NOT NULL, Lock int NOT NULL DEFAULT 0);
CREATE TABLE InvoiceMatch (RecId int IDENTITY(1,1) PRIMARY KEY, InvoiceControlId int, OnlyTransferId int, Type tinyint NOT NULL,
    InvoiceNo varchar(30) NOT NULL, InvoiceDate datetime NOT NULL, CurrencyId int NOT NULL, Rate decimal(18,6) NOT NULL,
    LocalAmount float NOT NULL, CurrAmount float NOT NULL, AccInt int DEFAULT 0, AccIntNo int DEFAULT 0);
