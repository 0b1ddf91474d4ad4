-- Test data for MilaVio.Tests, run in TST_2026 after tests/base.sql.
-- Accounts 2000-2999: lookups, statement (with the history database), balances, notes,
-- signatures, IBAN and the Zajel customer data. 2001 is read only; 2010-2012 are changed by the
-- Zajel tests. 2002 is 2001's USD account (same number, same customer).
GO
INSERT INTO ECS_Master(Ma_AccId, Ma_AcNum, Ma_Ccy, Ma_Name, Ma_AcState, Ma_ConfAcc, Ma_AccType, Ma_CustType, Ma_CustClass, Ma_SC06, Ma_SC14, Ma_SC16, Ma_CBalance, Ma_DBalance, Ma_Mobile) VALUES
 (2001, '2001', 434, N'أحمد علي', 0, 1, 2, 1, 3, 4, 1, 5, 126000, -20000, N'0912345678'),
 (2002, '2001', 840, N'أحمد علي', 0, 1, 2, 1, 3, 0, 1, 0, 700, 0, N'00218912345678'),
 (2003, '2003', 434, N'سالم', 2, 1, 3, 2, 1, 0, 0, 0, 0, 0, NULL),
 (2004, '2004', 434, N'Plain', 0, 1, 2, 1, 1, 0, 0, 0, 0, 0, NULL),
 (2010, '2010', 434, N'Zajel codes', 0, 1, 2, 1, 1, 0, 0, 0, 0, 0, NULL),
 (2011, '2011', 434, N'Zajel attrib', 0, 1, 2, 1, 1, 0, 0, 0, 0, 0, NULL),
 (2012, '2012', 434, N'Zajel update', 0, 1, 2, 1, 1, 0, 0, 0, 0, 0, N'0910000000')
GO
INSERT INTO ECS_Master_Names(MN_Acc_Id, MN_LatinName, MN_NiceName) VALUES (2001, N'Ahmed Ali', N'أبو علي'), (2003, N'Salem', N'سلومة')
GO
INSERT INTO ECS_Master_SC(MS_AccId, MA_SC39, MA_Zajel_Id, MA_Zajel_Pass, MA_Zajel_Attrib) VALUES
 (2001, '10100', '7788', '123456', '101'), (2002, NULL, '7788', NULL, '0'), (2010, NULL, '1', NULL, NULL),
 (2011, NULL, NULL, NULL, NULL), (2012, NULL, '5', NULL, '0')
GO
INSERT INTO ECS_Transaction(TR_AccId, TR_AcNum, TR_AccCcy, TR_Date, TR_Code, TR_Amount, TR_DF, TR_Func) VALUES
 (2001, '2001', 434, '2025-12-31', 44, 70000, 0, NULL), (2001, '2001', 434, '2026-02-01', 10, 50000, 0, NULL),
 (2001, '2001', 434, '2026-03-05', 20, -20000, 0, 7), (2001, '2001', 434, '2026-06-10', 10, 5000, 0, NULL),
 (2001, '2001', 434, '2026-06-15', 20, -2500, 100, NULL), (2001, '2001', 434, '2026-06-15 10:30', 10, 1000, 0, NULL),
 (2002, '2001', 840, '2026-06-01', 10, 700, 0, NULL)
GO
INSERT INTO ECS_Transaction_Details(TD_Id, TD_Desc, TD_Chq) SELECT TR_Id, N'Salary Feb', NULL FROM ECS_Transaction WHERE TR_AccId = 2001 AND TR_Amount = 50000
GO
INSERT INTO ECS_Transaction_Details(TD_Id, TD_Desc, TD_Chq) SELECT TR_Id, N'Cash out', N'1234' FROM ECS_Transaction WHERE TR_AccId = 2001 AND TR_Amount = -20000
GO
INSERT INTO ECS_Transaction_Details(TD_Id, TD_Desc, TD_Chq) SELECT TR_Id, N'Bonus', NULL FROM ECS_Transaction WHERE TR_AccId = 2001 AND TR_Amount = 5000
GO
INSERT INTO TST_HS.dbo.ECS_Transaction_History(TR_Id, TR_AccId, TR_Date, TR_Code, TR_Amount, TR_DF) VALUES
 (2000001, 2001, '2025-03-10', 10, 100000, 0), (2000002, 2001, '2025-11-20', 20, -30000, 0), (2000003, 2001, '2025-12-01', 20, -999, 100)
GO
INSERT INTO TST_HS.dbo.ECS_Transaction_Details_Hist(TD_Id, TD_Desc, TD_Chq) VALUES (2000001, N'Opening deposit', NULL), (2000002, N'Rent', N'555')
GO
INSERT INTO TST_2025.dbo.ECS_Currency(CCY_Id, CCY_Desc, CCY_Short, CCY_Symbol, CCY_Zero) SELECT 434, N'دينار ليبي', N'LYD', N'LD', 3 WHERE NOT EXISTS (SELECT 1 FROM TST_2025.dbo.ECS_Currency WHERE CCY_Id = 434)
GO
INSERT INTO TST_2025.dbo.ECS_Transaction(TR_AccId, TR_AcNum, TR_AccCcy, TR_Date, TR_Code, TR_Amount, TR_DF) VALUES (2001, '2001', 434, '2025-03-10', 10, 100000, 0), (2001, '2001', 434, '2025-11-20', 20, -30000, 0)
GO
INSERT INTO ECS_Customer_Notes(CN_AccId, CN_SDate, CN_EDate, CN_Notes, CN_Show, CN_Ignore) VALUES (2001, '2026-01-01', '2026-12-31', N'Call before paying', 1, 0), (2001, '2026-02-01', NULL, N'ID renewed', 0, 1)
GO
INSERT INTO ECS_Facility(FC_AccId, FC_Amount) VALUES (2001, 200000)
GO
INSERT INTO ECS_Res_Balance(RB_AccId, RB_Date, RB_ResReas, RB_Amount, RB_Desc) VALUES (2001, '2026-06-01', 1, 15000, N'Hold 1'), (2001, '2026-06-12', 2, 5000, N'Hold 2')
GO
INSERT INTO TST_SG.dbo.ECS_Signature(SG_AccId, SG_Active, SG_Image1) VALUES (2001, 0, 0x00), (2001, 1, 0x89504E470D0A1A0A0000000D49484452), (2003, 0, 0x0102)
-- Accounts 3000-3999: vouchers, transfers, fees, holds and the other postings.
INSERT INTO ECS_Master(Ma_AccId, Ma_AcNum, Ma_Ccy, Ma_Name, Ma_ConfAcc, Ma_AccType, Ma_AcState, Ma_SC02, Ma_SC06, Ma_SC07, Ma_SC25) VALUES
 (3001, '3001', 434, N'Cash', 1, 1, 0, 0, 0, 0, 0), (3002, '3002', 434, N'Kaid', 1, 2, 0, 0, 0, 0, 0),
 (3003, '3003', 434, N'Cheque', 1, 2, 0, 0, 0, 0, 0), (3004, '3004', 434, N'Closed', 1, 2, 1, 0, 0, 0, 0),
 (3005, '3005', 434, N'Limit', 1, 2, 0, 0, 1, 0, 0), (3006, '3006', 840, N'USD A', 1, 2, 0, 0, 0, 0, 0),
 (3007, '3007', 840, N'USD B', 1, 2, 0, 0, 0, 0, 0), (3008, '3008', 434, N'Order', 1, 2, 0, 0, 0, 1, 0),
 (3009, '3009', 434, N'Order to', 1, 2, 0, 0, 0, 0, 0), (3010, '3010', 434, N'Loan', 1, 2, 0, 0, 0, 0, 1),
 (3011, '3011', 434, N'Loan to', 1, 2, 0, 0, 0, 0, 0), (3012, '3012', 434, N'Deferred', 1, 2, 0, 1, 0, 0, 0),
 (3013, '3013', 434, N'Fees', 1, 2, 0, 0, 0, 0, 0), (3020, '3020', 434, N'ByCode Cr', 1, 2, 0, 0, 0, 0, 0),
 (3021, '3021', 434, N'ByCode Db', 1, 2, 0, 0, 0, 0, 0), (3030, '3030', 434, N'Charged', 1, 2, 0, 0, 0, 0, 0),
 (3032, '3032', 434, N'No funds', 1, 2, 0, 1, 0, 0, 0), (3050, '3050', 434, N'Holds', 1, 2, 0, 0, 0, 0, 0),
 (3060, '3060', 434, N'Ext', 1, 2, 0, 0, 0, 0, 0), (3061, '3061', 434, N'Ext to', 1, 2, 0, 0, 0, 0, 0),
 (3062, '3062', 434, N'ISO', 1, 2, 0, 0, 0, 0, 0), (3063, '3063', 434, N'ISO to', 1, 2, 0, 0, 0, 0, 0),
 (3070, '3070', 434, N'Card LYD', 1, 2, 0, 0, 0, 0, 0), (3071, '3071', 840, N'Card USD', 1, 2, 0, 0, 0, 0, 0),
 (3080, '3080', 434, N'Trans', 1, 2, 0, 0, 0, 0, 0), (3014, '3014', 434, N'Deferred 2', 1, 2, 0, 1, 0, 0, 0)
GO
INSERT INTO ECS_Master(Ma_AccId, Ma_AcNum, Ma_Ccy, Ma_Name, Ma_ConfAcc, Ma_AccType, Ma_SC01) VALUES (3022, '3022', 434, N'ByCode Cr, never below 0', 1, 2, 1)
GO
INSERT INTO ECS_Master_SC(MS_AccId, MA_ISO_Card_Num, MA_ISO_Card_state) VALUES (3070, N'old', 0), (3071, N'old', 0)
GO
INSERT INTO ECS_Chq_Iss(CI_AccId, CI_FirstNo, CI_Count) VALUES (3003, 300100, 10), (3050, 305000, 10)
GO
INSERT INTO ECS_Facility(FC_AccId, FC_Amount) VALUES (3060, 10000), (3062, 10000)
GO
INSERT INTO ECS_StandingOrder(SO_Contract_Id, SO_AccId, SO_AccId2, SO_Desc, SO_FirstAmount, SO_RegularAmount, SO_FinalAmount, SO_StartDate, SO_Frequency, SO_TRCode, SO_DbtTrCode, SO_Balance, SO_CurBalance) VALUES
 (0, 3009, 3008, N'Order', 0, 700, 0, '2026/01/01', 1, 10, 20, 0, 0), (77, 3011, 3010, N'Loan', 0, 400, 0, '2026/01/01', 1, 10, 20, 1000, 1000)
GO
INSERT INTO ECS_Res_Balance(RB_AccId, RB_Date, RB_ResReas, RB_Amount, RB_Desc) VALUES (3012, '2026/06/10', -1, 300, N'Fee'), (3014, '2026/06/10', -1, 300, N'Fee')
GO
INSERT INTO ECS_Res_System(RS_ResId, AcCharg_Id, Tr, Func) SELECT RB_Id, 3013, 10, 1600 FROM ECS_Res_Balance WHERE RB_AccId IN (3012, 3014)
GO
INSERT INTO ECS_Tier(Ti_Id, TI_Key, Ti_Max, Ti_MinVal) VALUES (N'FEE3', 3001, 4, 2)
GO
INSERT INTO ECS_Tier_Details(Td_Id, Td_Type, Td_First_Value, Td_Last_Value, Td_Value) VALUES (N'FEE3', 0, 0, 100, 0.05), (N'FEE3', 1, 101, 0, 3500)
GO
INSERT INTO ECS_Clearans(CL_AccId, CL_Amount, CL_State, CL_ReturnDate) VALUES (3090, 1000, 0, NULL), (3090, 2000, 0, NULL), (3090, 500, 1, NULL), (3090, 700, 0, '2026/06/14')
GO
GO
-- TST_2025, an older yearly database: the tester, and an account whose stored totals are wrong.
INSERT INTO TST_2025.dbo.ECS_Users(US_LoginName, US_Name, US_Password, US_CLimit, US_DLimit, US_FLimit, US_AccId, US_Active) VALUES
 ('tester', N'Tester', '8fe4c11451281c094a6578e6ddbf5eed', 100000000, 100000000, 0, 1999, 1)
GO
INSERT INTO TST_2025.dbo.ECS_Master(Ma_AccId, Ma_AcNum, Ma_Ccy, Ma_ConfAcc, Ma_CBalance, Ma_DBalance) VALUES (3040, '3040', 434, 1, 1, 2)
GO
INSERT INTO TST_2025.dbo.ECS_Transaction(TR_AccId, TR_Code, TR_Amount, TR_DF) VALUES (3040, 10, 3000, 0), (3040, 20, -1000, 0), (3040, 10, 999, 100)
GO
