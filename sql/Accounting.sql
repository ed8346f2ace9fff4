-- Accounting database ("Renlator"): the parameters and account definitions of the integration, the
-- records it writes; PeriodLock and EInvoiceSeries keep the period locks and e-invoice numbers.
CREATE TABLE Parameter (DeletedParameter int NOT NULL, CurrCalcType int, Eledger int);
CREATE TABLE SAIParameters (ParameterType varchar(20) NOT NULL, BuyStartFicheNo int NOT NULL, SaleStartFicheNo int NOT NULL,
    FicheCode1 varchar(20) NOT NULL, FicheCode2Server int NOT NULL, OwnerCodeS varchar(20) NOT NULL, DestinationUse int NOT NULL,
    AuthBCode varchar(20) NOT NULL, AuthSCode varchar(20) NOT NULL, TransferDocBType int NOT NULL, TransferDocSType int NOT NULL,
    UseHotelEb int NOT NULL, UseRegion int NOT NULL, UseIncExpHotel int NOT NULL, UseIncExpCost int NOT NULL, UseProductStartWith int NOT NULL,
    ExpAccVat int NOT NULL, ExpTransVat int NOT NULL, ExpExtraVat int NOT NULL, IncAccVat int NOT NULL, IncTransVat int NOT NULL, IncExtraVat int NOT NULL,
    ReturnVirement int NOT NULL, BuyToSaleTransfer int NOT NULL, IncExpLocCurrUse int NOT NULL, TransferVatCurrType int NOT NULL,
    CompanyNameAdd int NOT NULL, CurrentAccCodeAdd int NOT NULL, RemarkAddFicheNo int NOT NULL,
    RemarkCurrent varchar(100) NOT NULL, RemarkRtnCurrent varchar(100) NOT NULL, RemarkIncExp varchar(100) NOT NULL, RemarkRtnIncExp varchar(100) NOT NULL,
    RemarkVat varchar(100) NOT NULL, RemarkRtnVat varchar(100) NOT NULL, RemarkTransfer varchar(100) NOT NULL, RemarkAdvance varchar(100) NOT NULL,
    SToSFrom1 varchar(20) NOT NULL, SToSTo1 varchar(20) NOT NULL, SToSFrom2 varchar(20) NOT NULL, SToSTo2 varchar(20) NOT NULL);
CREATE TABLE VatRatioParam (Ratio1 int NOT NULL, Buying1 varchar(30) NOT NULL, BuyingReturn1 varchar(30) NOT NULL, Selling1 varchar(30) NOT NULL, SellingReturn1 varchar(30) NOT NULL,
    Ratio2 int NOT NULL, Buying2 varchar(30) NOT NULL, BuyingReturn2 varchar(30) NOT NULL, Selling2 varchar(30) NOT NULL, SellingReturn2 varchar(30) NOT NULL,
    Ratio3 int NOT NULL, Buying3 varchar(30) NOT NULL, BuyingReturn3 varchar(30) NOT NULL, Selling3 varchar(30) NOT NULL, SellingReturn3 varchar(30) NOT NULL,
    Ratio4 int NOT NULL, Buying4 varchar(30) NOT NULL, BuyingReturn4 varchar(30) NOT NULL, Selling4 varchar(30) NOT NULL, SellingReturn4 varchar(30) NOT NULL,
    Ratio5 int NOT NULL, Buying5 varchar(30) NOT NULL, BuyingReturn5 varchar(30) NOT NULL, Selling5 varchar(30) NOT NULL, SellingReturn5 varchar(30) NOT NULL);
CREATE TABLE SIHotelCodes (SejourHotelCode varchar(20) NOT NULL, Curr varchar(5) NOT NULL, AccountingCode varchar(30), TransAccCode varchar(30),
    VirementAccCode varchar(30), EBAcCode varchar(30), AdvanceAcCode varchar(30), AdvancePercision decimal(18,2) NOT NULL DEFAULT 0,
    EBSejour int NOT NULL DEFAULT 0, CenterRegion varchar(20), CompanyCode varchar(20) NOT NULL DEFAULT '', Destination varchar(20));
CREATE TABLE SIOperatorCodes (SejourOperatorCode varchar(20) NOT NULL, Curr varchar(5) NOT NULL, AccountingCode varchar(30));
CREATE TABLE SIIncExpCodes (SejourOperatorCode varchar(20), SejourHotelCode varchar(20), Curr varchar(5) NOT NULL, RegionCode varchar(20), ProductCode varchar(20),
    ExpAccCode varchar(30), ExpTransAccCode varchar(30), ExpExtAcCode varchar(30), ExpReturnAcCode varchar(30), TransReturnAccCode varchar(30), CostAcCode int,
    IncAccCode varchar(30), IncTransAccCode varchar(30), IncExtAcCode varchar(30), IncReturnAcCode varchar(30), IncTransReturnAccCode varchar(30));
CREATE TABLE Accounting (Code varchar(30) NOT NULL, Remark varchar(100) NOT NULL, EInvoice int NOT NULL DEFAULT 0, ProfilType int);
CREATE TABLE AccountCost (RecId int IDENTITY(1,1) PRIMARY KEY, Code varchar(30) NOT NULL);
CREATE TABLE EInvUnitType (Unit varchar(10) NOT NULL, DefaultUnit int NOT NULL DEFAULT 0);
CREATE TABLE PeriodLock (Company varchar(20) NOT NULL, BeginDate datetime NOT NULL, EndDate datetime NOT NULL);
CREATE TABLE EInvoiceSeries (Company varchar(20) NOT NULL, EArchive int NOT NULL, InvYear int NOT NULL, Series varchar(3) NOT NULL, LastNo int NOT NULL);
CREATE TABLE AccountingOwner (RecId int IDENTITY(1,1) PRIMARY KEY, FicheDate datetime, Type int, Voucher int, Company varchar(20),
    Code1 varchar(20), Code2 varchar(20), Code3 varchar(30), Remark varchar(250), Total decimal(18,2), RecordDate datetime, RecordUser varchar(20),
    SecCode varchar(20), ControlUser varchar(20), TopicNo int, ChangeUser varchar(20), ChangeDate datetime, SourceId int, DocumentNo varchar(30),
    IntVirementId int, OwFormType int, OwDocumentType int, OwDocument varchar(30), OwDocumentTypeCode varchar(10), OwPayType varchar(10), OwDocumentDate datetime,
    Deleted int, DeleteDate datetime, DeleteUser varchar(20), DeleteRemark varchar(100));
CREATE TABLE AccountingTrans (RecId int IDENTITY(1,1) PRIMARY KEY, AccOwnerId int NOT NULL, AccCode int, AccountingCode varchar(30), Remark1 varchar(250), Remark2 varchar(250),
    Debit decimal(18,2), Credit decimal(18,2), Curr varchar(5), Rate decimal(18,6), CurrDebit decimal(18,2), CurrCredit decimal(18,2),
    DocumentNo varchar(30), DocumentType int, Code1 varchar(30), Code2 varchar(30), Code3 varchar(30), Code4 varchar(30), Code5 varchar(30), Code6 varchar(30),
    Code7 varchar(30), Code8 varchar(30), Code9 varchar(30), Code10 varchar(30), Code11 decimal(18,2), Code12 decimal(18,2), Code13 decimal(18,2), Cost int,
    Company varchar(20), SecCode varchar(20), Ammount decimal(18,2), UnitPrice decimal(18,2), VatRatio decimal(18,2), DiscountRatio decimal(18,2),
    DiscountSum decimal(18,2), CurrUnitPrice decimal(18,2), VatInc int, VatSum decimal(18,2), VatCurrSum decimal(18,2), DiscountCurrSum decimal(18,2),
    ActionType int, CurrentOwnerId int, FormType int, CheckId int, ContraryAccCode varchar(30), CheckPosition int, DueDate datetime, VatChanged int,
    EntryQuantity decimal(18,2), ExitingQuantity decimal(18,2), Series varchar(10), CheckinDate datetime, CheckoutDate datetime,
    VatCutAmount decimal(18,2), VatCutAmountCurr decimal(18,2), Unit varchar(10), AccCost varchar(30), PayType varchar(10), Document varchar(30),
    DocumentTypeCode varchar(10), DocumentDate datetime, Deleted int, DeleteDate datetime, DeleteUser varchar(20), DeleteRemark varchar(100));
CREATE TABLE CurrentOwner (RecId int IDENTITY(1,1) PRIMARY KEY, AccountingOwnerId int, OwnerDate datetime, DocumentType int, DocumentNo varchar(30),
    AccountingCode varchar(30), Code1 varchar(20), Code2 varchar(20), Code3 varchar(30), Remark varchar(250), Total decimal(18,2), TotalCurr decimal(18,2),
    Curr varchar(5), RecordDate datetime, RecordUser varchar(20), SecCode varchar(20), Company varchar(20), ControlUser varchar(20), ChangeDate datetime,
    ChangeUser varchar(20), Series varchar(10), Grouped int, TaxType int, VatCutRatio varchar(10), EInvoice int, ProfileId int, Uuid varchar(40),
    DocumentTypeCode varchar(10), DocumentDate datetime, PaymentMeans varchar(10), EInvoiceLock int,
    Deleted int, DeleteDate datetime, DeleteUser varchar(20), DeleteRemark varchar(100));
