-- MilaVio schema: the signature database (e.g. MZN_SG), read by clsAccount.Get_Signature_Id and
-- Get_Signature. It holds only the table and columns the code reads, and no data rows.

CREATE TABLE ECS_Signature (
  SG_Id bigint IDENTITY(1,1) NOT NULL,
  SG_AccId bigint NOT NULL,
  SG_Active int NOT NULL DEFAULT 0,
  SG_Image1 varbinary(max),
  CONSTRAINT PK_ECS_Signature PRIMARY KEY (SG_Id)
)
GO
