/*
 * Converts a hold into a posted entry and reverses entry groups on top of clsGlobal, and also
 * updates the ISO card number and state columns of DORDANOR_Master_SC. The first two methods share
 * p_Glb.Transaction's item list: each clears it, adds items and posts them with Internal_Kaid_Add
 * inside a p_Glb.DB transaction. The card updates each run one statement with no transaction and
 * report the outcome as a bool.
 */
using System;
using System.Data;

namespace MilaVio
{
    public class clsISO
    {
        private clsGlobal p_Glb;

        public clsISO(clsGlobal glb)
        {
            p_Glb = glb;
        }

        /// <summary>
        /// Returns false when no hold row matches, the hold cannot be deleted, funds fall short of
        /// Amount, posting returns a non-positive id or anything throws in the try. After the
        /// transaction opens, each of these paths rolls back.
        /// </summary>
        public bool Change_Res_To_Transaction(long Res_Id, long Amount, long AccId2, int func = 1424)
        {
            p_Glb.Add_Sys_Log("Change_Res_To_Transaction", Res_Id, Amount, AccId2);
            bool x = false;
            string SQL = string.Format("SELECT RB_Id,RB_AccId,RB_Amount,RB_Desc,RB_Date FROM DORDANOR_Res_Balance WHERE(RB_Id = {0})", Res_Id);
            DataTable Dt = p_Glb.DB.FillDataTable(SQL);
            if (Dt.Rows.Count > 0)
            {
                // The posted amount is always the Amount argument, so it may differ from the hold.
                long AccId = modFunc.FixLong(Dt.Rows[0]["RB_AccId"]);
                string Res_desc = modFunc.FixNull(Dt.Rows[0]["RB_Desc"]);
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
                    // The funds check runs after the hold is deleted in the same transaction.
                    // Example: Baln 500, CB 0, ResB 100 leave 400, so an Amount of 400 passes and
                    // 401 fails.
                    if (Baln + CB - ResB < Amount)
                    {
                        p_Glb.DB.Sql_RollBack(false);
                        return x;
                    }
                    string txtDesc = "تحويل " + Res_desc + " بتاريخ " + ResDateShort + " الى حركة";
                    p_Glb.Transaction.Internal_Item_Clear();
                    // The hold's account is debited with code 71 and AccId2 credited with code 1.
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
        /// Returns the id of the reversing entry, or 0 when posting fails or throws. Only the
        /// posting step runs inside the transaction; the reads happen before it opens.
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
                // Desc grows with each line's detail text: two lines with details a and b give
                // "Desc - a - b".
                Desc = Desc + " - " + tr_desc;
                // Code 1 becomes 71, and any other code becomes 1.
                tr_code = tr_code == 1 ? 71 : 1;
                string SQL2 = string.Format("SELECT Ma_Sc06 FROM DORDANOR_Master WHERE Ma_AccId={0}", AccId);
                DataTable DtSc = p_Glb.DB.FillDataTable(SQL2);
                int sc06 = -1;
                if (DtSc.Rows.Count > 0)
                    sc06 = modFunc.FixInt(DtSc.Rows[0][0]);
                // The amount is negated to cancel the original. The flag is true only when Ma_Sc06
                // is 0, and false when the master row is missing and sc06 stays -1.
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

        /// <summary>
        /// A state of true stores 1 and false stores 0. A non-empty CardNum also replaces the card
        /// number, with quotes doubled. A null CardNum also takes that branch and stores an empty
        /// number through the ?? fallback. The method returns false only when ExecuteNonQuery
        /// throws.
        /// </summary>
        public bool UpdateData(long Acc_Id, string CardNum = "", bool state = true)//تحديث ارقام وحالة بطاقات الخصم المباشر للمستخدم لدى الشركة
        {
            p_Glb.Add_Sys_Log("clsISO UpdateData", Acc_Id, CardNum, state);
            bool x = true;
            int cardstate = 0;
            if (state == true)
            {
                cardstate = 1;
            }
            
            string SQL = "";
            if (CardNum != "")
            {
                SQL = string.Format("UPDATE DORDANOR_Master_SC SET MA_ISO_Card_Num = N'{1}',MA_ISO_Card_state = {2} WHERE(MS_AccId = {0})", Acc_Id, (CardNum ?? "").Replace("'", "''"), cardstate);
            }
            else
            {
                SQL = string.Format("UPDATE DORDANOR_Master_SC SET MA_ISO_Card_state = {1} WHERE(MS_AccId = {0})", Acc_Id, cardstate);
            }
            
            try
            {
                p_Glb.DB.ExecuteNonQuery(SQL);
            }
            catch (Exception)
            {
                x = false;
            }
            
            return x;
        }//UpdateData


        /// <summary>
        /// AccList is split on '_' and its last piece is skipped, so the list must end with '_'.
        /// Each piece is three digits, three more digits, then the account number. Example:
        /// "001002000123_" yields one condition built from "000123".
        /// </summary>
        public bool UpdateGroupData(string AccList ,int State)//تحديث حالة بطاقات الخصم المباشر للمستخدم لدى الشركة
        {
            bool x = true;
            string[] Items = AccList.Split('_');
            string AccCond = "";
            string AccNum;
            int tmInt1;
            int tmInt2;

            for (int i = 0; i < Items.Length-1; i++)
            {
                try
                {
                    // Both three-digit prefixes must parse as integers. A piece that is too short
                    // or not numeric sets false and stops the loop, but the conditions gathered
                    // before it are still applied.
                    tmInt1 = Convert.ToInt32(Items[i].Substring(0, 3));
                    tmInt2 = Convert.ToInt32(Items[i].Substring(3, 3));
                    AccNum = modFunc.FixLong(Items[i].Substring(6)).ToString();
                    AccCond += string.Format("(DORDANOR_Master.Ma_AcNum = '{0}') OR ", AccNum);
                }
                catch (Exception)
                {
                    x = false;
                    break;
                }
                
            }

            // Cuts the trailing "OR " and wraps the ORed conditions in parentheses, so they group
            // before the AND with the currency test.
            if (AccCond != "")
            { AccCond = "(" + AccCond.Substring(0, AccCond.Length - 3) + ")";}
            // Only accounts in currency 434 are changed. A list that gives no account leaves the
            // statement incomplete, so it fails and false is returned.
            string SQL = "UPDATE DORDANOR_Master_SC SET MA_ISO_Card_state = " + State.ToString() + " FROM DORDANOR_Master_SC INNER JOIN DORDANOR_Master ON DORDANOR_Master_SC.MS_AccId = DORDANOR_Master.Ma_AccId WHERE(DORDANOR_Master.Ma_Ccy = 434) AND " + AccCond;
            // The result is false if parsing stopped early or ExecuteNonQuery reports failure.
            if (!p_Glb.DB.ExecuteNonQuery(SQL)) x = false;

            return x;
        }//UpdateGroupData
        
        
    }
}
