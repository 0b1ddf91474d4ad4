/*
 * Builds, posts and deletes multi-line entries through the internal layer of p_Glb.Transaction.
 * Add_Item and Clear pass item calls straight through. Kaid_Add takes no item list, so it posts
 * what the internal layer has gathered, inside one DB transaction under permission TG5.
 * Kaid_Delete removes an entry the same way under TG6. Test_Add and Test_Delete run those two with
 * Without_Effict set, so nothing is raised, then turn p_ErrorNumber into text for the caller.
 */
using System;

namespace MilaVio
{
    public class clsTransaction_Kaid
    {
        private clsGlobal p_Glb;
        public clsTransaction_Kaid(clsGlobal glb)
        {
            p_Glb = glb;
        }

        public void Clear()
        {
            p_Glb.Transaction.Internal_Item_Clear();
        }

        public void Add_Item(long AccId, long Amount, string Description = "", int TrCode = 0, int CCy = 0, long Chque = 0,
            DateTime DateValue = new DateTime(), String Ref_Id = "", int BranchId = 0, int Func = 0, bool IgnoreBalance = false)
        {
            p_Glb.Add_Sys_Log("clsTransKaid Add_Item", Amount,Description, TrCode, CCy, Chque,
            DateValue, Ref_Id, BranchId, Func, IgnoreBalance);

            // Description is passed on, but the log call above leaves AccId out of its arguments.
            p_Glb.Transaction.Internal_Item_Add(AccId, Amount, Description, TrCode, CCy, Chque,
                     DateValue, Ref_Id, BranchId, Func, IgnoreBalance);
        }

        public long Kaid_Add(string Description = "", bool IgnoreReserve = false, bool IgnoreUserLimit = false,
             int Brn = 0, long User2_Id = 0, double Ex_Rate = 0, int Func = 1600, long RemoteTrans = 0,
            bool Without_Effict = false)
        {
            p_Glb.Add_Sys_Log("clsTransKaid Kaid_Add", Description, IgnoreReserve, IgnoreUserLimit,
             Brn, User2_Id, Ex_Rate, Func, RemoteTrans, Without_Effict);

            long Res_Id = 0;
            long Err = 0;
            string FunId = "TG5";
            // The refusal is also kept in p_ErrorNumber, where Test_Add reads it.
            if (!p_Glb.Obrilio.Check_Permission(FunId)) { Err = 9000; p_Glb.Vars.p_ErrorNumber = Err; }
            if (Err == 0)
            {
                p_Glb.DB.Sql_BeginTrans(false);
                try
                {
                    Res_Id = p_Glb.Transaction.Internal_Kaid_Add(Description, IgnoreReserve, IgnoreUserLimit,
                          Brn, User2_Id, Ex_Rate, Func, RemoteTrans, Without_Effict);
                }
                catch (Exception)
                {
                    if (p_Glb.Vars.p_ErrorNumber == 0) p_Glb.Vars.p_ErrorNumber = 8200;
                }
            }

            // Only a positive id commits and adds a journal line naming the entry number; the
            // journal account and amount are both 0.
            if (Res_Id > 0)
            { 
                p_Glb.DB.Sql_Commit(false);
                p_Glb.Obrilio.AddJornal(FunId, "قيد رقم " + Res_Id.ToString(), 0, 0);
            }
            else
            {
                // No transaction was opened for a denied permission, so the rollback is skipped
                // when Err is 9000.
                if (Err != 9000) p_Glb.DB.Sql_RollBack(false);
                // Any error number from the internal layer replaces the local one.
                if (p_Glb.Vars.p_ErrorNumber > 0) Err = p_Glb.Vars.p_ErrorNumber;
                // With Without_Effict set, the failure is only left in p_ErrorNumber for the
                // caller to read.
                if (!Without_Effict) p_Glb.Obrilio.RaiseInternalError(Err, p_Glb.Vars.p_ErrorAccId);
            }
            return Res_Id;
        }

        public Boolean Kaid_Delete(long Kaid_Id, bool Without_Effict = false)
        {
            p_Glb.Add_Sys_Log("clsTransKaid Kaid_Delete", Kaid_Id, Without_Effict);
            string StrErr = "";
            long Err = 0;
            bool Res = false;

            // Opened before the permission check; when permission fails (Err 9000) the rollback
            // below closes it.
            p_Glb.DB.Sql_BeginTrans(false);
            string FunId = "TG6";

            if (!p_Glb.Obrilio.Check_Permission(FunId)) { Err = 9000; p_Glb.Vars.p_ErrorNumber = Err; }
            else
            {
                try
                {
                    // Balance and related checks are always passed as false here; only
                    // Without_Effict comes from the caller.
                    Res=p_Glb.Transaction.Internal_Kaid_Delete(Kaid_Id, false, false, Without_Effict);
                }
                catch (Exception Ex)
                {
                    StrErr = Ex.Message;
                    if (p_Glb.Vars.p_ErrorNumber == 0) p_Glb.Vars.p_ErrorNumber = 8200;
                }
            }

            // A false result rolls back whatever the internal delete did, including after an
            // exception.
            if (Res)
            {
                p_Glb.DB.Sql_Commit(false);
                p_Glb.Obrilio.AddJornal(FunId, "قيد رقم " + Kaid_Id.ToString(), 0, 0);
            }
            else
                p_Glb.DB.Sql_RollBack(false);

            if (p_Glb.Vars.p_ErrorNumber > 0) Err = p_Glb.Vars.p_ErrorNumber;
            // Raises the denied permission or the error number the internal layer set.
            if (!Without_Effict & p_Glb.Vars.p_ErrorNumber != 0) p_Glb.Obrilio.RaiseInternalError(Err, p_Glb.Vars.p_ErrorAccId);
            return Res;
        }


        public string Test_Add(string Description = "", bool IgnoreReserve = false, bool IgnoreUserLimit = false,
        int Brn = 0, long User2_Id = 0, double Ex_Rate = 0, int Func = 1600, long RemoteTrans = 0)
        {
            p_Glb.Add_Sys_Log("clsTransKaid Test_Add", Description, IgnoreReserve, IgnoreUserLimit,
        Brn, User2_Id, Ex_Rate, Func, RemoteTrans);

            // The returned id is discarded; the outcome is read back only from p_ErrorNumber.
            Kaid_Add(Description, IgnoreReserve, IgnoreUserLimit,
         Brn, User2_Id, Ex_Rate, Func, RemoteTrans, true);

            string Ret = "";
            // An empty string means no error number was set during the add.
            if (p_Glb.Vars.p_ErrorNumber != 0) Ret = p_Glb.Obrilio.Get_Error_Desc(p_Glb.Vars.p_ErrorNumber, p_Glb.Vars.p_ErrorAccId);

            return Ret;
        }

        public string Test_Delete(long Kaid_Id)
        {
            p_Glb.Add_Sys_Log("clsTransKaid Test_Delete", Kaid_Id);

            // Without_Effict is true, so a failure is rolled back but not raised, and is only read
            // from p_ErrorNumber below.
            Kaid_Delete(Kaid_Id, true);

            string Ret = "";
            if (p_Glb.Vars.p_ErrorNumber != 0) Ret = p_Glb.Obrilio.Get_Error_Desc(p_Glb.Vars.p_ErrorNumber, p_Glb.Vars.p_ErrorAccId);

            return Ret;
        }
    }
}
