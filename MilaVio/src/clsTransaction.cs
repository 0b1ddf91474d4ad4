/*
 * Exposes ledger, tier, charge and day-opening operations, most of which log their arguments and
 * forward to internal methods on p_Glb.Transaction. Kaid and TransByCode are built here with the
 * same clsGlobal, so all three objects share its DB connection and Vars error state. OpenFinaDay
 * is the exception: it builds a digit code locally from the date and branch, without touching the
 * database.
 */
using System;
using System.Data;

namespace MilaVio
{
    public class clsTransaction
    {
        private clsGlobal p_Glb;
        public clsTransaction_Kaid Kaid;
        public clsTransaction_ByCode TransByCode;
        public clsTransaction(clsGlobal glb)
        {
            p_Glb = glb;
            Kaid = new clsTransaction_Kaid(p_Glb);
            TransByCode = new clsTransaction_ByCode(p_Glb);
        }

        public DataTable Fina_GetGeneralLeadger(DateTime Dat = new DateTime())
        {
            p_Glb.Add_Sys_Log("Fina_GetGeneralLeadger", Dat);
            DataTable ret = null;
            string str = "";
            string FunId = "Fin1";
            // Without the "Fin1" permission, the text for error 9000 is raised and null is
            // returned.
            if (!p_Glb.Obrilio.Check_Permission(FunId)) str = p_Glb.Obrilio.Get_Error_Desc(9000);
            if (str == "")
            {
                // The default DateTime stands for "no date given", so the current business date is
                // used instead.
                if (Dat == new DateTime()) Dat = p_Glb.Vars.p_Business_Date;
                ret = p_Glb.Transaction.internal_Fina_GetGeneralLeadger(Dat);
            }
            else
            {
                p_Glb.Obrilio.RaiseInternalError(str);
            }
            return ret;
        }

        public long GetTier(string Tear_Name, long T_Amount = 1, int T_Period = 0)
        {
            p_Glb.Add_Sys_Log("GetTier", Tear_Name, T_Amount, T_Period);
            return p_Glb.Transaction.internal_GetTier(Tear_Name, T_Amount, T_Period);
            
        }
        public long GetTier(long Tear_Id, long T_Amount = 1, int T_Period = 0)
        {
            p_Glb.Add_Sys_Log("GetTier", Tear_Id, T_Amount, T_Period);
            long ret = 0;
            // Looks up the tier name by its key and resolves it through the name overload; with no
            // matching row, 0 is returned.
            String SQL = "SELECT Ti_Id FROM ECS_Tier WHERE(TI_Key = {0})";
            DataTable dt = p_Glb.DB.FillDataTable(string.Format(SQL, Tear_Id));
            if (dt.Rows.Count > 0)
            {
                String strTearName = dt.Rows[0][0].ToString().Trim();
                ret= p_Glb.Transaction.internal_GetTier(strTearName, T_Amount, T_Period);
            }
            return ret;
        }
        
        public long AddSystemCharge(long AccId, long ChargAccId, long Amount, int Tr, ref long Res, string Desc = "", int Func = 1600)
        {
            p_Glb.Add_Sys_Log("AddSystemCharge", AccId, ChargAccId, Amount, Tr, Res, Desc, Func);
            return p_Glb.Transaction.Internal_AddSystemCharge(AccId, ChargAccId, Amount, Tr,ref Res, Desc, Func);

        }
        /// <summary>
        /// Works like the ref overload but throws away the id that Internal_AddSystemCharge hands
        /// back through its ref argument.
        /// </summary>
        public long AddSystemCharge(long AccId, long ChargAccId, long Amount, int Tr, string Desc = "", int Func = 1600)
        {
            p_Glb.Add_Sys_Log("AddSystemCharge", AccId, ChargAccId, Amount, Tr, Desc, Func);
            long KaidId = 0;
            return p_Glb.Transaction.Internal_AddSystemCharge(AccId, ChargAccId, Amount, Tr, ref KaidId, Desc, Func);
            
        }


        public string OpenFinaDay(int Brn, int Day, int Month, int Year)
        {
            p_Glb.Add_Sys_Log("OpenFinaDay", Brn, Day, Month, Year);
            Random r = new Random();
            int X = r.Next(0, 10);

            // Each part is left-padded with zeros and cut to a fixed width, so day 5 gives "05"
            // and branch 123 gives "23". This makes nums exactly 10 digits.
            string dd = "0000" + Day.ToString();
            dd = dd.Substring(dd.Length - 2);
            string mm = "0000" + Month.ToString();
            mm = mm.Substring(mm.Length - 2);
            string yyyy = "0000" + Year.ToString();
            yyyy = yyyy.Substring(yyyy.Length - 4);
            string branch = "0000" + Brn.ToString();
            branch = branch.Substring(branch.Length - 2);
            string nums = dd + mm + yyyy + branch;


            // KDE is the digits 0 to 9 in a shifted order: X down to 0, then 9 down to X+1. For
            // example, X = 3 gives "3210987654".
            string KDE = "";
            for (int i = X; i > -1; i--) KDE += i.ToString();
            for (int i = 9; i > X; i--) KDE += i.ToString();

            string final = "";
            // Each digit is replaced by its position in KDE; with X = 3, the digit '0' becomes 3
            // and '9' becomes 4.
            for (int i = 0; i < nums.Length; i++)
            {
                string h = nums.Substring(i, 1);
                final += KDE.IndexOf(h).ToString();
            }

            // o has 11 characters: the random X followed by the 10 mapped digits.
            string o = X.ToString() + final;


            // Returns characters 0-2, 3-5 and 8-10 separated by spaces; characters 6 and 7 are not
            // part of the result.
            return o.Substring(0, 3) + " " + o.Substring(3, 3) + " " + o.Substring(8, 3);
        }

        public void Conferm_Master_Balance()
        {
            p_Glb.Add_Sys_Log("Conferm_Master_Balance");
            string SQL = "DECLARE @RC bigint \n EXECUTE @RC = ECS_Confirm_Master_Balance";
            p_Glb.DB.ExecuteNonQuery(SQL);
        }
    }
}
