/*
 * Adds and deletes a transfer between two accounts under the permission codes TG5 and TG6. Each
 * runs inside a DB transaction opened with Sql_BeginTrans(false) and closed by a commit or
 * rollback, chosen from the internal layer's result. Errors travel through
 * p_Glb.Vars.p_ErrorNumber. An exception leaves 8200 there when nothing else was set, and the
 * final number is raised together with p_ErrorAccId.
 */
using System;

namespace MilaVio
{
    public class clsTransaction_ByCode
    {
        private clsGlobal p_Glb;
        public clsTransaction_ByCode(clsGlobal glb)
        {
            p_Glb = glb;
        }


        public long Add(long CrdAccId, long DbtAccId, int Trans_C_Code, long Amount, int Trans_D_Code = 0,
            string CDescription = "", string DDescription = "", long ChequeNo = 0, int Brn = 0, DateTime ValDate = new DateTime(),
            long User2Id = 0, bool IgnoreBal = false, bool IgnoreReserve = false, long Func = 1603, double Ex_Rate = 0)
        {
            p_Glb.Add_Sys_Log("clsTransByCode Add", CrdAccId, DbtAccId, Trans_C_Code, Amount, Trans_D_Code,
            CDescription, DDescription, ChequeNo, Brn, ValDate,
            User2Id, IgnoreBal, IgnoreReserve, Func, Ex_Rate);

            long Res = 0;
            long Err = 0;
            long KaidId = 0;
            string FunId = "TG5";
            if (p_Glb.Obrilio.Check_Permission(FunId))
            {
                // The transaction is opened only after permission passes, so a denied call has
                // nothing to roll back.
                p_Glb.DB.Sql_BeginTrans(false);
                try
                {
                    Res = p_Glb.Transaction.Internal_TransByCode_Add(CrdAccId, DbtAccId, Trans_C_Code, Amount,ref KaidId, Trans_D_Code, CDescription,
                         DDescription, ChequeNo, Brn, ValDate, User2Id, IgnoreBal, IgnoreReserve, Func, Ex_Rate, true);
                }
                catch (Exception)
                {
                    if (p_Glb.Vars.p_ErrorNumber == 0) p_Glb.Vars.p_ErrorNumber = 8200;
                }
                // Only a positive Res commits; zero or less rolls back everything the internal add
                // wrote.
                if (Res > 0)
                {
                    string SText = CrdAccId.ToString() + "|" + DbtAccId.ToString() + "|" + Trans_C_Code.ToString()
                        + "|" + Amount.ToString() + "|" + CDescription + "|" + User2Id.ToString() + "|" + ChequeNo.ToString()
                        + "|" + DDescription;
                    p_Glb.DB.Sql_Commit(false);
                    // Two journal lines record the same amount: positive against the credit
                    // account and negative against the debit account.
                    p_Glb.Obrilio.AddJornal(FunId, "تحويل يبن حسابين", CrdAccId, Amount);
                    p_Glb.Obrilio.AddJornal(FunId, "تحويل يبن حسابين", DbtAccId, -Amount);

                }
                else
                    p_Glb.DB.Sql_RollBack(false);
            }
            else
                Err = 9000;

            // An error number set by the internal layer takes precedence over the local 9000.
            if (p_Glb.Vars.p_ErrorNumber > 0) Err = p_Glb.Vars.p_ErrorNumber;
            if (Err > 0) p_Glb.Obrilio.RaiseInternalError(Err, p_Glb.Vars.p_ErrorAccId);



            return Res;
        }


        public bool Delete(long Trans_Id, bool ChkBalance = true, bool IgnoreInternalAcc = false)
        {
            p_Glb.Add_Sys_Log("clsTransByCode Delete", Trans_Id, ChkBalance, IgnoreInternalAcc);

            bool Res = false;
            long Err = 0;
            string FunId = "TG6";
            // Unlike Add, the transaction is opened even when permission fails. Res then stays
            // false, so the rollback below closes it and the 9000 is raised.
            if (!p_Glb.Obrilio.Check_Permission(FunId)) { Err = 9000; p_Glb.Vars.p_ErrorNumber = Err; }

            p_Glb.DB.Sql_BeginTrans(false);
            if (Err==0)
            {
                try
                {
                    // On an exception Res stays false and the error comes from p_ErrorNumber,
                    // 8200 when none was set.
                    Res = p_Glb.Transaction.Internal_TransByCode_Delete(Trans_Id, ChkBalance, IgnoreInternalAcc);
                }
                catch (Exception)
                {
                    if (p_Glb.Vars.p_ErrorNumber == 0) p_Glb.Vars.p_ErrorNumber = 8200;
                }
            }

            if (Res)
                p_Glb.DB.Sql_Commit(false);
            else
            { 
                p_Glb.DB.Sql_RollBack(false);
                // Reached on every false result, and it raises whatever p_ErrorNumber holds at
                // that point.
                p_Glb.Obrilio.RaiseInternalError(p_Glb.Vars.p_ErrorNumber, p_Glb.Vars.p_ErrorAccId);
            }

            
            return Res;
        }
    }
}
