-- Test data shared by both test projects, run in TST_2026 (the live yearly database) after the
-- schema and before the project's own data.sql. TST_ is replaced by the test run's prefix.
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
