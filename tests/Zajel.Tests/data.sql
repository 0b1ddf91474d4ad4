-- Test data for Zajel.Tests, run in TST_2026 after tests/base.sql.
-- Zajel's system user of this branch, Msys{bank:000}{branch:000} / ps{branch:000} (ZajelLib.Login): US_Id 3.
INSERT INTO ECS_Users(US_LoginName, US_Name, US_Password, US_CLimit, US_DLimit, US_FLimit, US_AccId, US_Active) VALUES
 ('Msys001005', N'Zajel', '3ac76e106008597b86aceef3600bffb3', 100000000, 100000000, 0, 0, 1)
GO
INSERT INTO ECS_User_Permission(UP_User_Id, UP_Function_Id) VALUES (3, 'Hs1'), (3, 'Hs2'), (3, 'SG1'), (3, 'TG5'), (3, 'TG6')
GO
-- 1002: statement, last transactions and SMS feed; 1003: Zajel/ISO updates, no postings;
-- 2001-2003: vouchers of add_kaid; 6001: branch 6's wallet (RMT_ACC_WST_In of branch 6).
UPDATE ECS_Master SET Ma_CBalance = 52000, Ma_DBalance = -4000 WHERE Ma_AccId = 1002
GO
INSERT INTO ECS_Master(Ma_AccId, Ma_AcNum, Ma_Ccy, Ma_Name, Ma_ConfAcc, Ma_AccType, Ma_CBalance, Ma_DBalance) VALUES
 (1003, '1003', 434, N'Customer B', 1, 2, 0, 0), (2001, '2001', 434, N'Customer C', 1, 2, 0, 0),
 (2002, '2002', 434, N'Customer D', 1, 2, 0, 0),
 (2003, '2003', 434, N'Customer E', 1, 2, 0, 0), (6001, '6001', 434, N'Branch 6 wallet', 1, 3, 0, 0)
GO
INSERT INTO ECS_Master_SC(MS_AccId, MA_SC39, MA_Zajel_Attrib) VALUES (1002, '1', '1000000000'), (1003, '1', '0000000000')
GO
INSERT INTO ECS_Transaction(TR_AccId, TR_AcNum, TR_AccCcy, TR_Date, TR_Code, TR_Amount, TR_DF) VALUES
 (1002, '1002', 434, '2026-05-01', 10, 50000, 0), (1002, '1002', 434, '2026-06-10', 20, -3000, 0),
 (1002, '1002', 434, '2026-06-12', 10, 2000, 0), (1002, '1002', 434, '2026-06-15', 20, -1000, 0)
GO
INSERT INTO ECS_Transaction_Details(TD_Id, TD_Desc) VALUES (3, N'salary')
GO
-- A voucher with a token (delete_kaid) and a temporary hold with a token (releas_res).
INSERT INTO ECS_Transaction_Group(TG_Id, TG_TrId, TG_token) VALUES (900, 2, N'tok-del')
GO
INSERT INTO ECS_Res_Balance(RB_AccId, RB_Date, RB_ResReas, RB_Amount, RB_Desc) VALUES (1003, '2026-06-15', -3, 700, N'res-1 hold')
GO
INSERT INTO RMT_Res_Kaid(Kid_Id, AccId, ResId, Brn, token, state, Amount) VALUES (900, 1003, 1, 6, N'res-1', 1, 700)
GO
