-- Test data for MilaVio.Tests, run in TST_2026 (the live yearly database) after the schema.
-- TST_ is replaced by the test run's prefix. Amounts are minor units (LYD: 1000 = 1 dinar).
INSERT INTO ECS_System_Values(SV_Name, SV_Value) VALUES
 ('Sys_BusinessDate', '2026/06/15'), ('Sys_Bank_Id', '1'), ('Sys_Branch_Id', '5'),
 ('Sys_Bank_Name', N'مصرف التجربة'), ('Sys_Branch_Name', N'Test Branch'), ('Sys_Branch_Type', N'Main'),
 ('Sys_ClearanceZone', '2'), ('Sys_DefCurrency', '434'), ('Const_Tr_Credit', '10'), ('Const_Tr_Debit', '20'),
 ('RMT_RemoteActive', '2'), ('Mode_EOD_State', '0'), ('Const_ResRMT', '-3')
GO
INSERT INTO RMT_System_Values(SV_Branch, SV_Name, SV_Value) VALUES (5, 'RMT_ACC_WST_In', '9001'), (5, 'RMT_ACC_WST_Out', '9002'), (6, 'RMT_ACC_WST_In', '6001')
GO
INSERT INTO ECS_Currency(CCY_Id, CCY_Desc, CCY_Short, CCY_Symbol, CCY_Zero, CCY_Rate1, CCY_Rate2) VALUES
 (434, N'دينار ليبي', N'LYD', N'LD', 3, 1, 1), (840, N'دولار امريكي', N'USD', N'$', 2, 4.8, 5.0)
GO
INSERT INTO ECS_Transaction_Code(Tc_Id, Tc_Ar_Desc, Tc_Lt_Desc) VALUES (10, N'ايداع', N'Deposit'), (20, N'سحب', N'Withdrawal'), (44, N'رصيد', N'Balance')
GO
INSERT INTO ECS_Users(US_LoginName, US_Name, US_Password, US_CLimit, US_DLimit, US_FLimit, US_AccId, US_Active) VALUES
 ('tester', N'Tester', '8fe4c11451281c094a6578e6ddbf5eed', 100000000, 100000000, 0, 1999, 1),
 ('nopower', N'No Power', '8fe4c11451281c094a6578e6ddbf5eed', 1000, 1000, 0, 0, 1)
GO
INSERT INTO ECS_User_Permission(UP_User_Id, UP_Function_Id) VALUES (1, 'Hs1'), (1, 'Hs2'), (1, 'AC6'), (1, 'SG1'), (1, 'TG5'), (1, 'TG6'), (1, 'Fin1')
GO
INSERT INTO ECS_Master(Ma_AccId, Ma_AcNum, Ma_Ccy, Ma_Name, Ma_ConfAcc, Ma_AccType, Ma_CBalance, Ma_DBalance) VALUES
 (1001, '1001', 434, N'Cash', 1, 1, 0, 0),
 (1002, '1002', 434, N'Customer A', 1, 2, 50000, 0),
 (1999, '1999', 434, N'Tester own account', 1, 2, 0, 0)
GO
-- L11-L24 (accounts 3000-3999)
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
INSERT INTO ECS_System_Error(Err_ID, Err_Desc) SELECT 9000, N'لا توجد صلاحية' WHERE NOT EXISTS (SELECT 1 FROM ECS_System_Error WHERE Err_ID = 9000)
GO
-- TST_2025, an older yearly database: the tester, and an account whose stored totals are wrong.
INSERT INTO TST_2025.dbo.ECS_Users(US_LoginName, US_Name, US_Password, US_CLimit, US_DLimit, US_FLimit, US_AccId, US_Active) VALUES
 ('tester', N'Tester', '8fe4c11451281c094a6578e6ddbf5eed', 100000000, 100000000, 0, 1999, 1)
GO
INSERT INTO TST_2025.dbo.ECS_Master(Ma_AccId, Ma_AcNum, Ma_Ccy, Ma_ConfAcc, Ma_CBalance, Ma_DBalance) VALUES (3040, '3040', 434, 1, 1, 2)
GO
INSERT INTO TST_2025.dbo.ECS_Transaction(TR_AccId, TR_Code, TR_Amount, TR_DF) VALUES (3040, 10, 3000, 0), (3040, 20, -1000, 0), (3040, 10, 999, 100)
GO
