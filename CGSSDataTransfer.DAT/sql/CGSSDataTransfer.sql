-- Schema of the CGSS data transfer (SQL Server). Batches are separated by GO.

-- Service settings read by CGSSProtocol: Url_auth, Url_upload, Url_uploadstatus (Data1 the address,
-- Data2 and Data3 the query parameter names) and CGSS_account (Data1 account, Data2 password).
CREATE TABLE CGSSParameter (
    ParemeterName nvarchar(50) NOT NULL PRIMARY KEY,
    Data1 nvarchar(400) NULL,
    Data2 nvarchar(400) NULL,
    Data3 nvarchar(400) NULL,
    Enable nvarchar(1) NOT NULL DEFAULT '1'
)
GO

-- Every upload (Action 1) and cancellation (Action 2) sent to the service.
CREATE TABLE CGSSLog (
    CustomID nvarchar(50) NOT NULL,
    UploadDateTime datetime NULL,
    UploadData nvarchar(max) NULL,
    UploadDeleteData nvarchar(max) NULL,
    Status nvarchar(max) NULL,
    StatusSearchDateTime datetime NULL,
    UploadID nvarchar(50) NULL,
    UpLoadSuccessful nvarchar(1) NULL,
    UploadErrorMessage nvarchar(max) NULL,
    Action nvarchar(1) NULL
)
GO

-- The latest upload or cancellation of each case.
CREATE TABLE CGSSLogDistinct (
    CustomID nvarchar(50) NOT NULL UNIQUE,
    UploadDateTime datetime NULL,
    UploadData nvarchar(max) NULL,
    UploadDeleteData nvarchar(max) NULL,
    Status nvarchar(max) NULL,
    StatusSearchDateTime datetime NULL,
    UploadID nvarchar(50) NULL,
    UpLoadSuccessful nvarchar(1) NULL,
    UploadErrorMessage nvarchar(max) NULL,
    Action nvarchar(1) NULL
)
GO

-- Cases that are never uploaded.
CREATE TABLE CGSSNonUpload (
    CustomID nvarchar(50) NOT NULL,
    Enable int NOT NULL DEFAULT 1
)
GO

-- Cases uploaded under a corrected ID.
CREATE TABLE CGSSCustomIDModify (
    CustomIDOld nvarchar(50) NOT NULL,
    CustomIDNew nvarchar(50) NOT NULL
)
GO

-- The subsidy cases. Dates are yyyy/MM/dd text; ExternalSubsidy_UnitName_Amount holds
-- <row>unit,amount</row> and Payment_Date <row>date,payer,amount</row> fragments.
CREATE TABLE CGSSCase (
    CustomID nvarchar(50) NOT NULL PRIMARY KEY,
    ApplyDate nvarchar(10) NULL,
    Fund_Name nvarchar(200) NULL,
    Fund_Year int NULL,
    Fund_Category int NULL,
    Organization_Name nvarchar(200) NULL,
    Organization_ID nvarchar(20) NULL,
    Organization_Type int NULL,
    Subject nvarchar(400) NULL,
    StartDate nvarchar(10) NULL,
    EndDate nvarchar(10) NULL,
    Budget_Total decimal(18, 2) NULL,
    Budget_SelfProvided decimal(18, 2) NULL,
    Budget_Applied decimal(18, 2) NULL,
    ExternalSubsidy_UnitName nvarchar(200) NULL,
    ExternalSubsidy_Amount decimal(18, 2) NULL,
    ExternalSubsidy_UnitName_Amount nvarchar(max) NULL,
    AccountingReport nvarchar(200) NULL,
    AuditAgency nvarchar(200) NULL,
    Approval_Reference nvarchar(100) NULL,
    Approval_Date nvarchar(10) NULL,
    Confirm_Date nvarchar(10) NULL,
    Confirm_Amount decimal(18, 2) NULL,
    Payment_Date nvarchar(max) NULL,
    Payment_SourceFund_Name nvarchar(200) NULL,
    Payment_SourceFund_Year int NULL,
    Payment_SourceFund_Category int NULL,
    Verify_Date nvarchar(10) NULL,
    Verify_Amount decimal(18, 2) NULL,
    核准狀態 nvarchar(10) NULL,
    不核准原因 nvarchar(400) NULL,
    階段 nvarchar(50) NULL
)
GO

-- The reviewed cases (approved or not approved); each argument left NULL does not filter.
CREATE FUNCTION fn_CGSSTranDT(@tmpYear int = NULL, @CustomID nvarchar(50) = NULL, @Organization_ID nvarchar(20) = NULL, @Fund_Category int = NULL)
RETURNS TABLE
AS
RETURN (
    SELECT * FROM CGSSCase
    WHERE 核准狀態 IN (N'核准', N'不核准')
      AND (@tmpYear IS NULL OR Fund_Year = @tmpYear)
      AND (@CustomID IS NULL OR CustomID = @CustomID)
      AND (@Organization_ID IS NULL OR Organization_ID = @Organization_ID)
      AND (@Fund_Category IS NULL OR Fund_Category = @Fund_Category)
)
GO

-- Every case with its stage; each argument left NULL does not filter.
CREATE FUNCTION fn_CGSSTranDT_State(@tmpYear int = NULL, @CustomID nvarchar(50) = NULL, @Organization_ID nvarchar(20) = NULL, @Fund_Category int = NULL)
RETURNS TABLE
AS
RETURN (
    SELECT * FROM CGSSCase
    WHERE (@tmpYear IS NULL OR Fund_Year = @tmpYear)
      AND (@CustomID IS NULL OR CustomID = @CustomID)
      AND (@Organization_ID IS NULL OR Organization_ID = @Organization_ID)
      AND (@Fund_Category IS NULL OR Fund_Category = @Fund_Category)
)
GO
