/*
 * Holds the services shared across the program: it creates the transaction, Obrilio-function and
 * account helpers, passing itself so each can reach the others and the error table. SysErrorLst
 * maps numeric codes to the message text that callers pair with error replies. It also decides
 * whether transactions may run and keeps the RMT_Users name in step with the current user.
 */
namespace Zajel
{
    using System;
    using System.Collections.Generic;
    using System.Data;

    internal class cGlobal
    {
        internal cObrilioFunc ObrilioFunc;
        internal cTransaction Transaction;
        internal cAccount Account;

        /// <summary>
        /// Callers index this with fixed codes, so a code used elsewhere must be added here; an
        /// absent key throws KeyNotFoundException.
        /// </summary>
        internal Dictionary<int, string> SysErrorLst = new Dictionary<int, string>();
        internal cGlobal()
        {
            Transaction = new cTransaction(this);
            ObrilioFunc = new cObrilioFunc(this);
            Account = new cAccount(this);
            SysErrorLst.Add(140, "الفرع مقفل");
            SysErrorLst.Add(141, "Connection Error");
            SysErrorLst.Add(144, "تاريخ الفرعين غير متوافق");
            SysErrorLst.Add(145, "الفرع في طور إجراءات القفل");
            SysErrorLst.Add(146, "لا يمكن إجراء عمليات على هذا الفرع");
            SysErrorLst.Add(150, "خطأ غير محدد");
            SysErrorLst.Add(151, "Obrilio Login Error");
            SysErrorLst.Add(152, "invalid command");


            SysErrorLst.Add(160, "خطأ تزامن أمر");
            SysErrorLst.Add(161, "خطأ تزامن فرع");
            SysErrorLst.Add(162, "خطأ تزامن مصرف");
            SysErrorLst.Add(163, "خطأ تزامن ترخيص");
            SysErrorLst.Add(190, "الحساب غير موجود");
            SysErrorLst.Add(191, "لا يمكن التعامل مع حساب مجمد او مقفل");
            SysErrorLst.Add(192, "لا يمكن التعامل مع هذا الحساب");
            SysErrorLst.Add(194, "لا يوجد توقيع");
            SysErrorLst.Add(195, "تم فك الحجز سابقاً");
            SysErrorLst.Add(196, "لا يوجد حجز لهذه العملية");
            SysErrorLst.Add(197, "لم يتم تم فك الحجز");
            SysErrorLst.Add(198, "لا يوجد قيد بهذا الرقم");
            SysErrorLst.Add(200, "لم يتم حفظ");
            SysErrorLst.Add(400, "Sql Error");
        }

        /// <summary>
        /// All three checks always run, and each failing one overwrites err and errDesc, so when
        /// several fail the last wins: 145 over 146 over 144. A date mismatch together with
        /// Mode_EOD_State 1 reports 145. The method passes only when the business dates match as
        /// yyyy/MM/dd text, RMT_RemoteActive is at least 2 and Mode_EOD_State is 0. err is left
        /// unchanged when all pass.
        /// </summary>
        public bool If_Can_Do_Transaction(cStructer.Active Act, ref long err, ref string errDesc)
        {
            bool reVal = true;

            int RMT_RemoteActive = modFunc.FixVal(Act.Obrilio.System.SystemValue_Get("RMT_RemoteActive"));
            int Mode_State = modFunc.FixVal(Act.Obrilio.System.SystemValue_Get("Mode_EOD_State"));
            if (Act.BusDate.ToString("yyyy/MM/dd") != Act.Obrilio.System.Business_Date.ToString("yyyy/MM/dd"))
            {
                err = 144;
                errDesc = SysErrorLst[144];
                reVal = false;
            }
            if (RMT_RemoteActive < 2)
            {
                err = 146;
                errDesc = SysErrorLst[146];
                reVal = false;
            }
            if (Mode_State != 0)
            {
                err = 145;
                errDesc = SysErrorLst[145];
                reVal = false;
            }

            return reVal;
        }

        /// <summary>
        /// Writes the user's name only when it differs from the trimmed stored name for this branch
        /// and user. It inserts an active row when none exists and updates Name otherwise. Single
        /// quotes are doubled before the name is placed in the N'' literal. A failed write is
        /// silently ignored.
        /// </summary>
        public void SaveUser(cStructer.Active Act)
        {
            Act.Obrilio.System.OpenAdvance("ADVANCE_PASSWORD_PLACEHOLDER");
            DataTable T = Act.Obrilio.Data.Fill_Table(string.Format("SELECT " +
                                                                  "Name FROM RMT_Users WHERE(Br_Id = {0})AND(Us_Id = {1})"
                                                                  , Act.BranchId, Act.UserId));
            string Name = "";
            if (T.Rows.Count > 0 && T.Rows[0][0] != DBNull.Value) { Name = T.Rows[0][0].ToString().Trim(); }
            if (Name != Act.UserName)
            {
                string Sql = "";
                if (T.Rows.Count == 0)
                {
                    Sql = "INSERT INTO RMT_Users(Us_Id,Br_Id,Name,Active)VALUES({0},{1},N'{2}',1)";
                }
                else
                {
                    Sql = "UPDATE RMT_Users SET Name=N'{2}' WHERE(Br_Id = {1})AND(Us_Id = {0})";
                }
                Act.Obrilio.System.OpenAdvance("ADVANCE_PASSWORD_PLACEHOLDER");
                try
                {
                    string SafeName = (Act.UserName ?? "").Replace("'", "''");
                    Act.Obrilio.Data.ExecuteNonQuery(string.Format(Sql, Act.UserId, Act.BranchId, SafeName));
                }
                catch (Exception)
                {
                    return;
                }
            }

        }
    }

}
