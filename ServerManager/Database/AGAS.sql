-- AGAS: pump, unit and payment logs of the station. Dates are BOS longs except UnitLog.Time.
-- PayLog.OrderCode, OrderId, SendNotifyStatus and DestAcc are added by the server at start (InitDb).
CREATE SCHEMA CHXD
GO
CREATE TABLE dbo.PayLog (
    I BIGINT IDENTITY(1,1) PRIMARY KEY,
    TxnId BIGINT NULL,
    LogId BIGINT NULL,
    POSId BIGINT NULL,
    WSId NVARCHAR(50) NULL,
    ProductId NVARCHAR(50) NULL,
    PumpId INT NULL,
    PumpTranType INT NULL,
    T INT NULL,
    TrType NVARCHAR(10) NULL,
    PayType INT NULL,
    PayRequestId NVARCHAR(50) NULL,
    PayReqDate BIGINT NULL,
    PayRefNo NVARCHAR(50) NULL,
    PayResDate BIGINT NULL,
    PayState NVARCHAR(10) NULL,
    PayQty DECIMAL(18,4) NULL,
    PayAmt DECIMAL(18,4) NULL,
    PayPrice DECIMAL(18,4) NULL,
    CalAmt DECIMAL(18,4) NULL,
    RemainingAmount DECIMAL(18,4) NULL,
    PayInfo NVARCHAR(500) NULL,
    CardHolderName NVARCHAR(255) NULL,
    CardNumber NVARCHAR(50) NULL,
    BankCode NVARCHAR(50) NULL,
    AprovalCode NVARCHAR(50) NULL,
    EntryMode NVARCHAR(50) NULL,
    CustCode NVARCHAR(50) NULL,
    PLXIDType NVARCHAR(50) NULL,
    BritetorIdType NVARCHAR(50) NULL,
    TaxNumber NVARCHAR(50) NULL,
    licenseid NVARCHAR(50) NULL,
    invoicenumber NVARCHAR(50) NULL,
    posworkperiod NVARCHAR(50) NULL,
    TerminalId NVARCHAR(50) NULL,
    MerchantId NVARCHAR(50) NULL,
    SysD BIGINT NULL,
    SysU BIGINT NULL,
    ResultType INT NULL,
    EgasRef BIGINT NULL,
    EINV NVARCHAR(50) NULL,
    ManualStatus NVARCHAR(50) NULL,
    ClientId INT NULL,
    sendBRITETORStatus INT NULL,
    sendBRITETORMsg NVARCHAR(MAX) NULL,
    var1 NVARCHAR(500) NULL,
    var2 NVARCHAR(500) NULL,
    var3 NVARCHAR(500) NULL,
    var5 NVARCHAR(500) NULL,
    i1 INT NULL,
    i2 DECIMAL(18,4) NULL,
    i3 INT NULL,
    CreditCust BIGINT NULL,
    IVCust BIGINT NULL,
    PointCust BIGINT NULL,
    PLXIDOfPointCust NVARCHAR(50) NULL,
    ToCust BIGINT NULL,
    CustQuotaId BIGINT NULL
)
GO
CREATE TABLE dbo.PumpLog (
    I BIGINT NULL,
    PumpTranType INT NULL,
    ProductI NVARCHAR(50) NULL,
    PumpTDHID INT NULL,
    POS BIGINT NULL,
    WShift NVARCHAR(50) NULL,
    WSId BIGINT NULL,
    SalePrice DECIMAL(18,4) NULL,
    cmdAmt DECIMAL(18,4) NULL,
    cmdQty DECIMAL(18,4) NULL,
    cmdTime BIGINT NULL,
    retAmt DECIMAL(18,4) NULL,
    retQty DECIMAL(18,4) NULL,
    retTime BIGINT NULL,
    strDiscountStatus NVARCHAR(50) NULL
)
GO
CREATE TABLE dbo.UnitLog (
    I BIGINT IDENTITY(1,1) PRIMARY KEY,
    txnid BIGINT NULL,
    Flag INT NULL,
    PumpNo INT NULL,
    PumpId INT NULL,
    PumpIdEgas2 INT NULL,
    pumptrantype INT NULL,
    ProductCode NVARCHAR(50) NULL,
    SalePrice DECIMAL(18,4) NULL,
    Volume DECIMAL(18,4) NULL,
    Amount DECIMAL(18,4) NULL,
    AyDate BIGINT NULL,
    StartTime BIGINT NULL,
    Time DATETIME NULL,
    wsid BIGINT NULL,
    WSCode NVARCHAR(50) NULL,
    workPeriodId NVARCHAR(50) NULL,
    discountstatus NVARCHAR(50) NULL,
    AydatePayReq BIGINT NULL
)
GO
CREATE TABLE dbo.P (
    I BIGINT IDENTITY(1,1) PRIMARY KEY,
    C NVARCHAR(50) NULL,
    N NVARCHAR(255) NULL
)
GO
CREATE TABLE dbo.FeapLog (
    agastransid BIGINT NULL,
    AyDate BIGINT NULL,
    Price DECIMAL(18,4) NULL,
    Amount DECIMAL(18,4) NULL,
    PayHash NVARCHAR(255) NULL,
    Etag NVARCHAR(100) NULL,
    BritetorId NVARCHAR(50) NULL,
    PlateNumber NVARCHAR(50) NULL,
    autopaytransid NVARCHAR(100) NULL,
    sendBRITETORStatus INT NULL,
    BankCode NVARCHAR(50) NULL,
    PartnerCode NVARCHAR(50) NULL,
    PayType INT NULL,
    EINV NVARCHAR(50) NULL,
    EgasRef BIGINT NULL,
    sendBRITETORMsg NVARCHAR(500) NULL
)
GO
CREATE TABLE dbo.S3MEventLog (
    Id NVARCHAR(50) NULL,
    Name NVARCHAR(255) NULL,
    EventTime NVARCHAR(50) NULL,
    AyDate BIGINT NULL,
    Des NVARCHAR(1000) NULL,
    Flag INT NULL
)
GO
CREATE TABLE CHXD.S3MErrorLog (
    I BIGINT IDENTITY(1,1) PRIMARY KEY,
    Id NVARCHAR(50) NULL,
    Name NVARCHAR(255) NULL,
    Time NVARCHAR(50) NULL,
    AyDate BIGINT NULL,
    Description NVARCHAR(1000) NULL
)
GO
CREATE TABLE dbo.S3EvtLog (
    I BIGINT IDENTITY(1,1) PRIMARY KEY,
    D BIGINT NULL,
    SQLD NVARCHAR(50) NULL,
    ECode NVARCHAR(50) NULL,
    EName NVARCHAR(255) NULL,
    EDesc NVARCHAR(MAX) NULL,
    EGCode NVARCHAR(50) NULL,
    RefID BIGINT NULL,
    RefNo NVARCHAR(50) NULL,
    EvtState INT NULL
)
GO
CREATE TABLE dbo.Sysparams (
    I BIGINT NULL,
    C NVARCHAR(100) NULL,
    sysvalue NVARCHAR(MAX) NULL,
    paramClass INT NULL
)
GO
