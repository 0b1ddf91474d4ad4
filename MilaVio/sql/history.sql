-- MilaVio schema: the history database (e.g. MZN_HS), read by clsAccount.Get_History when the
-- statement starts in a year before the business date. It holds only the tables and columns
-- the code reads, and no data rows. Types match the yearly ECS_Transaction/Details
-- (TR_Id bigint and TR_Code smallint, which Get_History's DataTable.Merge relies on).

CREATE TABLE ECS_Transaction_History (
  TR_Id bigint NOT NULL,
  TR_AccId bigint NOT NULL,
  TR_Date datetime,
  TR_Code smallint NOT NULL,
  TR_Amount bigint NOT NULL DEFAULT 0,
  TR_DF int NOT NULL DEFAULT 0,
  TR_Func int,
  CONSTRAINT PK_ECS_Transaction_History PRIMARY KEY (TR_Id)
)
GO
CREATE TABLE ECS_Transaction_Details_Hist (
  TD_Id bigint NOT NULL,
  TD_Desc nvarchar(max),
  TD_Chq nvarchar(50),
  CONSTRAINT PK_ECS_Transaction_Details_Hist PRIMARY KEY (TD_Id)
)
GO
