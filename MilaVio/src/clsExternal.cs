/*
 * Turns a hold on an account into a posted two-sided entry, and posts the reverse of an existing
 * entry group, both through the shared clsGlobal instance. Both methods use p_Glb.Transaction's
 * item list in a fixed order: clear it, add items with Internal_Item_Add, then post them with
 * Internal_Kaid_Add. The database writes sit between p_Glb.DB's begin, commit and rollback calls,
 * so a failed step leaves no partial change.
 */
using System;
using System.Data;

namespace MilaVio
{
    public class clsExternal
    {
        private clsGlobal p_Glb;

        public clsExternal(clsGlobal glb)
        {
            p_Glb = glb;
        }

        /// <summary>
        /// Returns true only when a hold row matches Res_Id, it is deleted, the account still
        /// covers Amount and the entry posts. Every other path returns false, with a rollback once
        /// the transaction has begun.
        /// </summary>
        public bool Change_Res_To_Transaction(long Res_Id, long Amount, long AccId2, int func = 1424)
        {
            p_Glb.Add_Sys_Log("Change_Res_To_Transaction", Res_Id, Amount, AccId2);
            bool x = false;
            string SQL = string.Format("SELECT RB_Id,RB_AccId,RB_Amount,RB_Desc,RB_Date FROM DORDANOR_Res_Balance WHERE(RB_Id = {0})", Res_Id);
            DataTable Dt = p_Glb.DB.FillDataTable(SQL);
            if (Dt.Rows.Count > 0)
            {
                long AccId = modFunc.FixLong(Dt.Rows[0]["RB_AccId"]);
                string Res_desc = modFunc.FixNull(Dt.Rows[0]["RB_Desc"]);
                // An RB_Date that Convert.ToDateTime cannot parse throws here, before the
                // transaction opens, so the exception reaches the caller instead of becoming
                // false.
                DateTime ResDate = Convert.ToDateTime(modFunc.FixNull(Dt.Rows[0]["RB_Date"]));
                string ResDateShort = ResDate.ToString("yyyy/MM/dd");
                p_Glb.DB.Sql_BeginTrans(false);
                try
                {
                    if (!p_Glb.Resierve.InternalReserveDelete(Res_Id, 0))
                    {
                        p_Glb.DB.Sql_RollBack(false);
                        return x;
                    }
                    long CB = 0;
                    long Baln = 0;
                    long ResB = 0;
                    p_Glb.Transaction.Internal_GetBalanceDetailed(AccId, ref Baln, ref CB, ref ResB);
                    // Available funds are Baln plus CB minus ResB, read after the hold is deleted
                    // in this same transaction. Example: Baln 1000, CB 200, ResB 300 give 900, so
                    // an Amount of 950 is refused.
                    if (Baln + CB - ResB < Amount)
                    {
                        p_Glb.DB.Sql_RollBack(false);
                        return x;
                    }
                    string txtDesc = "تحويل " + Res_desc + " بتاريخ " + ResDateShort + " الى حركة";
                    p_Glb.Transaction.Internal_Item_Clear();
                    // The hold's account is debited with code 71 and AccId2 credited with code 1
                    // for the same Amount, so the two items sum to zero.
                    p_Glb.Transaction.Internal_Item_Add(AccId, Amount * -1, "", 71);
                    p_Glb.Transaction.Internal_Item_Add(AccId2, Amount, "", 1);
                    if (p_Glb.Transaction.Internal_Kaid_Add(txtDesc, false, false, 0, 0, 0, func) <= 0)
                    {
                        p_Glb.DB.Sql_RollBack(false);
                        return x;
                    }
                    p_Glb.DB.Sql_Commit(false);
                    x = true;
                }
                catch (Exception)
                {
                    p_Glb.DB.Sql_RollBack(false);
                }
            }
            return x;
        }//Change_Res_To_Transaction

        /// <summary>
        /// Mirrors every line of group K_Id whose TR_DF is below 100 and returns the new entry id,
        /// or 0 when posting fails or throws. The items are built before the transaction opens, and
        /// only Internal_Kaid_Add runs inside it.
        /// </summary>
        public long Reverse_Kaid(long K_Id, string Desc, int Func)
        {
            p_Glb.Add_Sys_Log("Reverse_Kaid", K_Id, Desc, Func);
            long x = 0;
            string SQL = string.Format("SELECT TG_Id,TG_TrId,TR_AccId,TR_AcNum,TR_Date,TR_Code,TR_Amount,TD_Desc,Tr_Func FROM DORDANOR_Transaction_Group INNER JOIN DORDANOR_Transaction  ON TG_TrId = TR_Id LEFT OUTER JOIN DORDANOR_Transaction_Details ON TR_Id = TD_Id WHERE(TG_Id = {0})AND(TR_DF < 100)", K_Id);
            DataTable Dt = p_Glb.DB.FillDataTable(SQL);
            p_Glb.Transaction.Internal_Item_Clear();
            for (int i = 0; i < Dt.Rows.Count; i++)
            {
                long AccId = modFunc.ValLong(Dt.Rows[i]["TR_AccId"]);
                int tr_code = modFunc.ValInt(Dt.Rows[i]["TR_Code"]);
                long tr_amount = modFunc.ValLong(Dt.Rows[i]["TR_Amount"]);
                string tr_desc = modFunc.FixNull(Dt.Rows[i]["TD_Desc"]);
                Desc = Desc + " - " + tr_desc;
                // Code 1 becomes 71 and any other code becomes 1, so a line posted with 71 is
                // reversed with 1.
                tr_code = tr_code == 1 ? 71 : 1;
                string SQL2 = string.Format("SELECT Ma_Sc06 FROM DORDANOR_Master WHERE Ma_AccId={0}", AccId);
                DataTable DtSc = p_Glb.DB.FillDataTable(SQL2);
                int sc06 = -1;
                if (DtSc.Rows.Count > 0)
                    sc06 = modFunc.FixInt(DtSc.Rows[0][0]);
                // The amount is negated so the new group cancels the old one. The last flag is
                // true only when the account's Ma_Sc06 is 0; an account with no master row keeps
                // -1 and passes false.
                p_Glb.Transaction.Internal_Item_Add(AccId, tr_amount * -1, "", tr_code, 0, 0, new DateTime(), "", 0, 0, sc06 == 0);
            }
            p_Glb.DB.Sql_BeginTrans(false);
            try { x = p_Glb.Transaction.Internal_Kaid_Add(Desc, false, false, 0, 0, 0, Func); }
            catch (Exception) { x = 0; }
            if (x > 0)
                p_Glb.DB.Sql_Commit(false);
            else
                p_Glb.DB.Sql_RollBack(false);
            return x;
        }//Reverse_Kaid
    }
}
