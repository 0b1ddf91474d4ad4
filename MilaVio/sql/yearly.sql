-- MilaVio schema: the yearly database (e.g. MZN_2026; the newest one is also the live one).
-- It holds only the tables, columns, views and procedures that MilaVio and Zajel read, write
-- or call, and no data rows (no licence value). Amounts are whole minor currency units.
-- Run in the yearly database; the history (MZN_HS) and signature (MZN_SG) databases have
-- their own scripts.

CREATE TABLE ECS_Master (
  Ma_AccId bigint NOT NULL,
  Ma_AcNum nvarchar(20),
  Ma_Ccy int,
  Ma_Name nvarchar(100),
  Ma_AcState int NOT NULL DEFAULT 0,
  Ma_StateDate datetime,
  Ma_AcOpenDate datetime,
  Ma_ConfAcc int NOT NULL DEFAULT 0,
  Ma_AccType int,
  Ma_CustType int,
  Ma_CustClass int,
  Ma_Audit int DEFAULT 0,
  Ma_SC01 int DEFAULT 0,
  Ma_SC02 int DEFAULT 0,
  Ma_SC06 int DEFAULT 0,
  Ma_SC07 int DEFAULT 0,
  Ma_SC08 int DEFAULT 0,
  Ma_SC13 int DEFAULT 0,
  Ma_SC14 int DEFAULT 0,
  Ma_SC16 int DEFAULT 0,
  Ma_SC25 int DEFAULT 0,
  Ma_SC34 int DEFAULT 0,
  Ma_CBalance bigint NOT NULL DEFAULT 0,
  Ma_DBalance bigint NOT NULL DEFAULT 0,
  Ma_LastTrId bigint,
  Ma_LastTrDate datetime,
  Ma_Mobile nvarchar(50),
  Ma_Tel1 nvarchar(50),
  Ma_Tel2 nvarchar(50),
  Ma_Fax nvarchar(50),
  Ma_Telex nvarchar(50),
  Ma_Email nvarchar(100),
  Ma_Addr1 nvarchar(200),
  Ma_Nat int,
  Ma_National_Id nvarchar(50),
  Ma_BDate datetime,
  CONSTRAINT PK_ECS_Master PRIMARY KEY (Ma_AccId)
)
GO
-- MA_ISO_Card_Num/MA_ISO_Card_state are also added at run time by modFixDB (ALTER TABLE ... Add);
-- they are created here so that the DORDANOR_Master_SC view carries them; the run-time ALTER then
-- just fails and is ignored.
CREATE TABLE ECS_Master_SC (
  MS_AccId bigint NOT NULL,
  MA_SC39 nvarchar(50),
  MA_Zajel_Id nvarchar(20),
  MA_Zajel_Pass nvarchar(50),
  MA_Zajel_Attrib nvarchar(20),
  MA_Zajel_Code nvarchar(20),
  MA_Zajel_web_id nvarchar(20),
  MA_Zajel_Code_Time datetime,
  MA_ISO_Card_Num nvarchar(max),
  MA_ISO_Card_state int,
  CONSTRAINT PK_ECS_Master_SC PRIMARY KEY (MS_AccId)
)
GO
CREATE TABLE ECS_Master_Names (
  MN_Acc_Id bigint NOT NULL,
  MN_LatinName nvarchar(100),
  MN_NiceName nvarchar(100),
  CONSTRAINT PK_ECS_Master_Names PRIMARY KEY (MN_Acc_Id)
)
GO
CREATE TABLE ECS_Currency (
  CCY_Id int NOT NULL,
  CCY_Desc nvarchar(50),
  CCY_Short nvarchar(10),
  CCY_Symbol nvarchar(10),
  CCY_Zero int NOT NULL DEFAULT 0,
  CCY_Rate1 float,
  CCY_Rate2 float,
  CONSTRAINT PK_ECS_Currency PRIMARY KEY (CCY_Id)
)
GO
CREATE TABLE ECS_CustClass (
  Cc_Id int NOT NULL,
  Cc_Desc nvarchar(100),
  CONSTRAINT PK_ECS_CustClass PRIMARY KEY (Cc_Id)
)
GO
CREATE TABLE ECS_CustType (
  CT_Id int NOT NULL,
  CT_Desc nvarchar(100),
  CONSTRAINT PK_ECS_CustType PRIMARY KEY (CT_Id)
)
GO
CREATE TABLE ECS_AccountType (
  At_Id int NOT NULL,
  At_Desc nvarchar(100),
  CONSTRAINT PK_ECS_AccountType PRIMARY KEY (At_Id)
)
GO
CREATE TABLE ECS_Customer_Notes (
  CN_Id bigint IDENTITY(1,1) NOT NULL,
  CN_AccId bigint,
  CN_SDate datetime,
  CN_EDate datetime,
  CN_Notes nvarchar(max),
  CN_Show int DEFAULT 0,
  CN_Ignore int DEFAULT 0,
  CONSTRAINT PK_ECS_Customer_Notes PRIMARY KEY (CN_Id)
)
GO
-- One row per posting. TR_Id/TR_Code must stay bigint/smallint: clsAccount.Get_History merges
-- them with "cast(0 as bigint) AS TR_Id" and "cast(44 as smallint) AS TR_Code".
-- TR_DF: 0 live, 100 deleted. TR_LinkTrans: the other leg of a pair, -1 none.
CREATE TABLE ECS_Transaction (
  TR_Id bigint IDENTITY(1,1) NOT NULL,
  TR_AccId bigint NOT NULL,
  TR_AcNum nvarchar(20),
  TR_AccCcy int,
  TR_Date datetime,
  TR_ValueDate datetime,
  TR_Code smallint NOT NULL,
  TR_Amount bigint NOT NULL DEFAULT 0,
  TR_Rate float,
  TR_EQAmount bigint,
  TR_Balance bigint,
  TR_EntryMode int,
  TR_Ws_Id nvarchar(50),
  TR_User int,
  TR_User2 int,
  TR_AudUser int DEFAULT 0,
  TR_SaveTime datetime,
  TR_DF int NOT NULL DEFAULT 0,
  TR_LinkTrans bigint DEFAULT 0,
  TR_Func int,
  TR_Branch int,
  CONSTRAINT PK_ECS_Transaction PRIMARY KEY (TR_Id)
)
GO
CREATE TABLE ECS_Transaction_Details (
  TD_Id bigint NOT NULL,
  TD_Desc nvarchar(max),
  TD_Chq nvarchar(50),
  CONSTRAINT PK_ECS_Transaction_Details PRIMARY KEY (TD_Id)
)
GO
-- A voucher: TG_Id = max(TG_Id)+1 chosen by the code, one row per posting.
CREATE TABLE ECS_Transaction_Group (
  TG_Id bigint NOT NULL,
  TG_TrId bigint NOT NULL,
  TG_TrIdx bigint,
  TG_RefNum nvarchar(50),
  TG_BranchId int,
  TG_Rmt_Tr_Id bigint,
  TG_Rmt_Usr int,
  TG_Rmt_Side int,
  TG_token nvarchar(200)
)
GO
CREATE TABLE ECS_Transaction_Code (
  Tc_Id smallint NOT NULL,
  Tc_Ar_Desc nvarchar(100),
  Tc_Lt_Desc nvarchar(100),
  CONSTRAINT PK_ECS_Transaction_Code PRIMARY KEY (Tc_Id)
)
GO
CREATE TABLE ECS_Tier (
  Ti_Id nvarchar(50) NOT NULL,
  TI_Key bigint,
  Ti_Max bigint DEFAULT 0,
  Ti_MinVal bigint DEFAULT 0,
  CONSTRAINT PK_ECS_Tier PRIMARY KEY (Ti_Id)
)
GO
-- Td_Id = ECS_Tier.Ti_Id. Td_Type 0: Td_Value is a rate; otherwise a flat fee.
-- Bounds, Ti_Max and Ti_MinVal are in whole currency units; Td_Last_Value 0 = open-ended.
CREATE TABLE ECS_Tier_Details (
  Td_Id nvarchar(50) NOT NULL,
  Td_Type int NOT NULL DEFAULT 0,
  Td_First_Value bigint NOT NULL DEFAULT 0,
  Td_Last_Value bigint NOT NULL DEFAULT 0,
  Td_Value float NOT NULL DEFAULT 0
)
GO
-- A hold (reserve) is a row; releasing it deletes the row (modResierve). RB_ResReas -1 is a
-- deferred system charge (see ECS_Res_System).
CREATE TABLE ECS_Res_Balance (
  RB_Id bigint IDENTITY(1,1) NOT NULL,
  RB_AccId bigint NOT NULL,
  RB_Date datetime,
  RB_ResReas int,
  RB_Amount bigint NOT NULL DEFAULT 0,
  RB_Desc nvarchar(max),
  RB_User int,
  RB_EndFlag int DEFAULT 0,
  RB_EndDate datetime,
  CONSTRAINT PK_ECS_Res_Balance PRIMARY KEY (RB_Id)
)
GO
-- Cheque held by a hold: RD_Id = RB_Id.
CREATE TABLE ECS_Res_Details (
  RD_Id bigint NOT NULL,
  RD_Chq_No nvarchar(50),
  RD_Bank_Id int,
  RD_Branch_Id int,
  CONSTRAINT PK_ECS_Res_Details PRIMARY KEY (RD_Id)
)
GO
CREATE TABLE ECS_Res_System (
  RS_ResId bigint NOT NULL,
  AcCharg_Id bigint,
  Tr int,
  Func int
)
GO
CREATE TABLE ECS_History (
  HS_AccId bigint,
  HS_FuncType nvarchar(10),
  HS_Change_Date datetime,
  HS_OldId bigint,
  HS_Date datetime,
  HS_UserId int,
  HS_Value bigint,
  HS_ResReas int,
  HS_Desc nvarchar(max),
  HS_ChqNo nvarchar(50),
  HS_Bank_Id int,
  HS_Branch_Id int
)
GO
-- Facility (overdraft) limits: no code writes them; ECS_Get_ABalance* add their sum.
CREATE TABLE ECS_Facility (
  FC_AccId bigint NOT NULL,
  FC_Amount bigint NOT NULL DEFAULT 0
)
GO
-- Cheques in clearing, read through ECS_V_Clearans (CL_State 0 and no return date = pending).
CREATE TABLE ECS_Clearans (
  CL_AccId bigint NOT NULL,
  CL_Amount bigint NOT NULL DEFAULT 0,
  CL_State int NOT NULL DEFAULT 0,
  CL_ReturnDate datetime
)
GO
-- Cheque book: numbers CI_FirstNo .. CI_FirstNo+CI_Count-1.
CREATE TABLE ECS_Chq_Iss (
  CI_Id bigint IDENTITY(1,1) NOT NULL,
  CI_AccId bigint NOT NULL,
  CI_FirstNo bigint NOT NULL,
  CI_Count int NOT NULL,
  CONSTRAINT PK_ECS_Chq_Iss PRIMARY KEY (CI_Id)
)
GO
-- Used range CU_First_NO..CU_Last_NO of book CU_BookID (= CI_Id).
CREATE TABLE ECS_Chq_Used (
  CU_Id bigint IDENTITY(1,1) NOT NULL,
  CU_BookID bigint NOT NULL,
  CU_First_NO bigint NOT NULL,
  CU_Last_NO bigint NOT NULL,
  CU_AccID bigint,
  CONSTRAINT PK_ECS_Chq_Used PRIMARY KEY (CU_Id)
)
GO
-- Recorded cheque states (7 held by a hold, 0 released, others stopped); latest row counts.
CREATE TABLE ECS_Chq_State (
  CS_Id bigint IDENTITY(1,1) NOT NULL,
  CS_AccId bigint NOT NULL,
  CS_ChqNo bigint NOT NULL,
  CS_State int NOT NULL DEFAULT 0,
  CS_Date datetime,
  CS_Rias nvarchar(100),
  CONSTRAINT PK_ECS_Chq_State PRIMARY KEY (CS_Id)
)
GO
-- SO_Contract_Id <> 0: a loan instalment (modStandingOrder filters on = 0 / <> 0).
CREATE TABLE ECS_StandingOrder (
  SO_Id bigint IDENTITY(1,1) NOT NULL,
  SO_Priority int DEFAULT 0,
  SO_Contract_Id bigint NOT NULL DEFAULT 0,
  SO_AccId bigint,
  SO_AccId2 bigint,
  SO_Desc nvarchar(200),
  SO_FirstAmount bigint,
  SO_RegularAmount bigint,
  SO_FinalAmount bigint,
  SO_StartDate datetime,
  SO_EndDate datetime,
  SO_LastAction datetime NULL,
  SO_SuccessfulConter int DEFAULT 0,
  SO_Frequency int,
  SO_TRCode int,
  SO_DbtTrCode int,
  SO_DbtDesc nvarchar(200),
  SO_Balance bigint DEFAULT 0,
  SO_CurBalance bigint DEFAULT 0,
  SO_State int DEFAULT 0,
  SO_Pause int DEFAULT 0,
  CONSTRAINT PK_ECS_StandingOrder PRIMARY KEY (SO_Id)
)
GO
-- US_Password: MD5 hex of the password.
CREATE TABLE ECS_Users (
  US_Id int IDENTITY(1,1) NOT NULL,
  US_LoginName nvarchar(50),
  US_Name nvarchar(100),
  US_Password nvarchar(50),
  US_CLimit bigint DEFAULT 0,
  US_DLimit bigint DEFAULT 0,
  US_FLimit bigint DEFAULT 0,
  US_AccId bigint DEFAULT 0,
  US_Active int DEFAULT 0,
  CONSTRAINT PK_ECS_Users PRIMARY KEY (US_Id)
)
GO
CREATE TABLE ECS_User_Permission (
  UP_User_Id int NOT NULL,
  UP_Function_Id nvarchar(20) NOT NULL
)
GO
CREATE TABLE ECS_System_Values (
  SV_Name nvarchar(50) NOT NULL,
  SV_Value nvarchar(max),
  CONSTRAINT PK_ECS_System_Values PRIMARY KEY (SV_Name)
)
GO
CREATE TABLE ECS_System_Error (
  Err_ID int NOT NULL,
  Err_Desc nvarchar(500),
  CONSTRAINT PK_ECS_System_Error PRIMARY KEY (Err_ID)
)
GO
CREATE TABLE ECS_Codes (
  Cd_Type int NOT NULL,
  Cd_Id int NOT NULL,
  Cd_Ar_Desc nvarchar(100)
)
GO
CREATE TABLE ECS_Jornal (
  Jr_User_Id int,
  Jr_Ws_Id nvarchar(50),
  Jr_Function_Id nvarchar(50),
  JrFunction_Flag int,
  Jr_Date datetime,
  Jr_AccId bigint,
  Jr_Amount bigint,
  Jr_Parameters nvarchar(max),
  Jr_BssDate datetime
)
GO
CREATE TABLE RMT_System_Values (
  SV_Branch int NOT NULL,
  SV_Name nvarchar(50) NOT NULL,
  SV_Value nvarchar(max)
)
GO
CREATE TABLE RMT_Branch (
  Br_Id int NOT NULL,
  Br_State int DEFAULT 0,
  Br_WLT_Acc_In nvarchar(20),
  Br_WLT_Acc_Out nvarchar(20),
  Br_PAY_Acc_In nvarchar(20),
  Br_PAY_Acc_Out nvarchar(20),
  CONSTRAINT PK_RMT_Branch PRIMARY KEY (Br_Id)
)
GO
CREATE TABLE RMT_Res_Kaid (
  Kid_Id bigint,
  AccId bigint,
  ResId bigint,
  Brn int,
  token nvarchar(200),
  state int,
  Amount bigint
)
GO
-- RMT_Orders and RMT_Users are also created by ZajelLib.RunOnce (CREATE/ALTER at start-up); the
-- same columns are created here, so those statements fail and are ignored (ALTER COLUMN
-- OrderId nvarchar(max) is a no-op).
CREATE TABLE RMT_Orders (
  Id bigint IDENTITY(1,1) NOT NULL,
  OrderId nvarchar(max) NULL,
  OrdDate smalldatetime NULL
)
GO
CREATE TABLE RMT_Users (
  id bigint IDENTITY(1,1) NOT NULL,
  Us_Id int NULL,
  Br_Id int NULL,
  Name nvarchar(50) NULL,
  Active tinyint NULL,
  Int_Perm tinyint NULL,
  Us_Perm nvarchar(50) NULL,
  LastLogin datetime NULL
)
GO

-- Views --------------------------------------------------------------------------------------
-- The day's postings: the same rows as ECS_Transaction (the code itself checks TR_Date
-- against the business date), insertable and updatable through the view.
CREATE VIEW ECS_Transaction_Today AS SELECT * FROM ECS_Transaction
GO
CREATE VIEW ECS_Transaction_Details_Today AS SELECT * FROM ECS_Transaction_Details
GO
CREATE VIEW ECS_V_Reserve AS
SELECT RB_Id, RB_AccId, RB_Date, RB_ResReas, RB_Amount, RB_Desc, RB_User, RB_EndFlag, RB_EndDate,
       RD_Chq_No, RD_Bank_Id, RD_Branch_Id
FROM ECS_Res_Balance LEFT OUTER JOIN ECS_Res_Details ON RD_Id = RB_Id
GO
CREATE VIEW ECS_V_Clearans AS
SELECT CL_AccId, CL_Amount, CL_State, CL_ReturnDate FROM ECS_Clearans
GO
CREATE VIEW ECS_V_Tier AS
SELECT Ti_Id, TI_Key, Ti_Max, Ti_MinVal, Td_Type, Td_First_Value, Td_Last_Value, Td_Value
FROM ECS_Tier INNER JOIN ECS_Tier_Details ON Td_Id = Ti_Id
GO
CREATE VIEW DORDANOR_Master AS SELECT * FROM ECS_Master
GO
CREATE VIEW DORDANOR_Master_SC AS SELECT * FROM ECS_Master_SC
GO
CREATE VIEW DORDANOR_Currency AS SELECT * FROM ECS_Currency
GO
CREATE VIEW DORDANOR_Res_Balance AS SELECT * FROM ECS_Res_Balance
GO
CREATE VIEW DORDANOR_Transaction AS SELECT * FROM ECS_Transaction
GO
CREATE VIEW DORDANOR_Transaction_Details AS SELECT * FROM ECS_Transaction_Details
GO
CREATE VIEW DORDANOR_Transaction_Group AS SELECT * FROM ECS_Transaction_Group
GO
CREATE VIEW DORDANOR_System_Values AS SELECT * FROM ECS_System_Values
GO

-- Procedures ---------------------------------------------------------------------------------
-- Balance = Ma_CBalance + Ma_DBalance (Ma_DBalance is kept <= 0, as in modTransaction).
-- Facility = sum of ECS_Facility; Reserved = sum of the account's holds (ECS_Res_Balance).
-- @TrId is accepted as the callers send it and not used.
CREATE PROCEDURE [dbo].[ECS_Get_ABalance] @AccId bigint, @TrId bigint = 0, @Ret bigint OUTPUT
AS
BEGIN
  DECLARE @Bal bigint
  DECLARE @Faci bigint
  DECLARE @Res bigint
  SELECT @Bal = ISNULL(SUM(Ma_CBalance + Ma_DBalance), 0) FROM ECS_Master WHERE Ma_AccId = @AccId
  SELECT @Faci = ISNULL(SUM(FC_Amount), 0) FROM ECS_Facility WHERE FC_AccId = @AccId
  SELECT @Res = ISNULL(SUM(RB_Amount), 0) FROM ECS_Res_Balance WHERE RB_AccId = @AccId
  SET @Ret = @Bal + @Faci - @Res
END
GO
CREATE PROCEDURE [dbo].[ECS_Get_ABalance_Det2] @AccId bigint, @TrId bigint = 0, @Balan bigint OUTPUT, @Faci bigint OUTPUT, @Reserved bigint OUTPUT
AS
BEGIN
  SELECT @Balan = ISNULL(SUM(Ma_CBalance + Ma_DBalance), 0) FROM ECS_Master WHERE Ma_AccId = @AccId
  SELECT @Faci = ISNULL(SUM(FC_Amount), 0) FROM ECS_Facility WHERE FC_AccId = @AccId
  SELECT @Reserved = ISNULL(SUM(RB_Amount), 0) FROM ECS_Res_Balance WHERE RB_AccId = @AccId
END
GO
-- @Ret: -1 not in a book of the account, 1 used, else the latest recorded state (with its
-- date and reason) when not 0, else 0.
CREATE PROCEDURE [dbo].[ECS_Get_Chq_State] @AccId bigint, @ChqNo bigint, @SDate smalldatetime OUTPUT, @Ret int OUTPUT, @Rias nvarchar(100) OUTPUT
AS
BEGIN
  DECLARE @Book bigint
  DECLARE @Used int
  DECLARE @Last bigint
  DECLARE @State int
  SET @Ret = 0
  SET @SDate = NULL
  SET @Rias = N''
  SET @Book = (SELECT ISNULL(MAX(CI_Id), 0) FROM ECS_Chq_Iss WHERE CI_AccId = @AccId AND CI_FirstNo <= @ChqNo AND CI_FirstNo + CI_Count > @ChqNo)
  IF @Book = 0
  BEGIN
    SET @Ret = -1
  END
  ELSE
  BEGIN
    SET @Used = (SELECT COUNT(*) FROM ECS_Chq_Used WHERE CU_BookID = @Book AND CU_First_NO <= @ChqNo AND CU_Last_NO >= @ChqNo)
    IF @Used > 0
    BEGIN
      SET @Ret = 1
    END
    ELSE
    BEGIN
      SET @Last = (SELECT ISNULL(MAX(CS_Id), 0) FROM ECS_Chq_State WHERE CS_AccId = @AccId AND CS_ChqNo = @ChqNo)
      IF @Last > 0
      BEGIN
        SET @State = (SELECT ISNULL(CS_State, 0) FROM ECS_Chq_State WHERE CS_Id = @Last)
        IF @State <> 0
        BEGIN
          SET @Ret = @State
          SET @SDate = (SELECT CS_Date FROM ECS_Chq_State WHERE CS_Id = @Last)
          SET @Rias = (SELECT ISNULL(CS_Rias, N'') FROM ECS_Chq_State WHERE CS_Id = @Last)
        END
      END
    END
  END
END
GO
-- Rebuilds Ma_CBalance (sum of live credits) and Ma_DBalance (sum of live debits, <= 0) of
-- every account, as modTransaction.Internal_ConfirmBalance does for one.
CREATE PROCEDURE [dbo].[ECS_Confirm_Master_Balance]
AS
BEGIN
  UPDATE ECS_Master SET
    Ma_CBalance = (SELECT ISNULL(SUM(TR_Amount), 0) FROM ECS_Transaction WHERE ECS_Transaction.TR_AccId = ECS_Master.Ma_AccId AND TR_DF < 100 AND TR_Amount > 0),
    Ma_DBalance = (SELECT ISNULL(SUM(TR_Amount), 0) FROM ECS_Transaction WHERE ECS_Transaction.TR_AccId = ECS_Master.Ma_AccId AND TR_DF < 100 AND TR_Amount < 0)
END
GO

-- Error texts -------------------------------------------------------------------------------
-- The numbers the code raises outside modObrilio.Get_Error_Desc's own list; Get_Error_Desc reads
-- them here, and a refusal with no text reads as success (permission checks, Test_Add).
INSERT INTO ECS_System_Error(Err_ID, Err_Desc) VALUES
 (8010, N'لم يتم تجميع القيد'), (9000, N'لا توجد صلاحية لهذه العملية'), (9100, N'رقم الحساب غير صحيح'),
 (9101, N'حساب غير مؤكد'), (9103, N'الحساب مغلق'), (9111, N'الحساب مخفي او سري'), (9200, N'الحركة غير موجودة'),
 (9201, N'لا يمكن اجراء حركة على حساب المستخدم'), (9204, N'المبلغ يتجاوز سقف المستخدم'),
 (9205, N'الحركة مؤكدة بواسطة مستخدم أخر'), (9206, N'الحركة ليست بتاريخ العمل'),
 (9208, N'لا يمكن حذف الحركة التي قمت بادراجها'), (9209, N'القيد غير متوازن'),
 (9210, N'لا يمكن ادراج قيد بمبلغ صفر'), (9215, N'العملية مخالفة لشروط فتح الحساب'),
 (9216, N'هذه العملية مخالفة لرصيد الحساب'), (9217, N'لا يوجد سعر لهذه العملة بالنسبة للعملة المحلية'),
 (9701, N'لا يمكن التعامل مع هذا الصك'), (9702, N'الصك مستخدم'), (9712, N'الصك ملغي')
GO
