/*
 * Pays standing orders whose debtor SO_AccId2 is a given account. Loan orders (SO_Contract_Id not
 * 0) go through Run_Loans_StandingOrder and plain ones through Internal_Run_St_Order_ByTrans.
 * Run_Orders selects the account's active, unpaused, in-date orders by priority, skips those not
 * yet due, picks an amount and posts it with Internal_TransByCode_Add. It then advances the order
 * when the transfer succeeds. The caller's error fields and Transaction.ACC are saved first and
 * restored at the end.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace MilaVio
{
    /// <summary>
    /// تنفيذ الاوامر المستديمة والقروض بعد ورود مبلغ دائن على الحساب
    /// </summary>
    class modStandingOrder
    {
        clsGlobal p_Glb;
        public modStandingOrder(clsGlobal glb)
        {
            this.p_Glb = glb;
        }

        public void Run_Loans_StandingOrder(clsStructer.RunOrder Rn)
        {
            Run_Orders(Rn, true, false, 0);
        }
        public void Run_Loans_StandingOrder(List<clsStructer.RunOrder> RunList)
        {
            foreach (clsStructer.RunOrder Rn in RunList) Run_Orders(Rn, true, false, 0);
        }
        /// <param name="Force">ينفذ الامر ولو لم يحن موعده</param>
        /// <param name="SO_Id">امر واحد، 0 لكل اوامر الحساب</param>
        public void Internal_Run_St_Order_ByTrans(clsStructer.RunOrder Rn, bool Force, long SO_Id)
        {
            Run_Orders(Rn, false, Force, SO_Id);
        }
        public void Internal_Run_St_Order_ByTrans(List<clsStructer.RunOrder> RunList, bool Force, long SO_Id)
        {
            foreach (clsStructer.RunOrder Rn in RunList) Run_Orders(Rn, false, Force, SO_Id);
        }

        /// <summary>
        /// Pays the due orders whose debtor (SO_AccId2) is the credited account: loans (a contract)
        /// or plain standing orders. The caller's error state and account flags are kept.
        /// </summary>
        void Run_Orders(clsStructer.RunOrder Rn, bool Loans, bool Force, long SO_Id)
        {
            // These are saved because each transfer below can overwrite the error fields and
            // Transaction.ACC; restoring them hides any single order's failure from the caller.
            long ErrNo = p_Glb.Vars.p_ErrorNumber, ErrAcc = p_Glb.Vars.p_ErrorAccId;
            string ErrDesc = p_Glb.Vars.p_Error_Desc;
            clsStructer.Account Acc = p_Glb.Transaction.ACC;
            DateTime BD = p_Glb.Vars.p_Business_Date;
            // @Id=0 lets one query take either a single order or all of them; SO_Priority, then
            // SO_Id, sets the order in which they are paid.
            string SQL = "SELECT * FROM ECS_StandingOrder WHERE SO_AccId2=@AccId AND SO_State=0 AND SO_Pause=0 AND SO_StartDate<=@BD AND (SO_EndDate IS NULL OR SO_EndDate>=@BD) AND (@Id=0 OR SO_Id=@Id) AND "
                + (Loans ? "SO_Contract_Id<>0" : "SO_Contract_Id=0") + " ORDER BY SO_Priority,SO_Id";
            DataTable dt = p_Glb.DB.FillDataTable(SQL, new SqlParameter("@AccId", Rn.AccId), new SqlParameter("@BD", BD), new SqlParameter("@Id", SO_Id));
            foreach (DataRow Rw in dt.Rows)
            {
                clsStructer.StandigOrder So = new clsStructer.StandigOrder();
                So.SO_Id = modFunc.FixLong(Rw["SO_Id"]);
                So.SO_AccId = modFunc.FixLong(Rw["SO_AccId"]);
                So.SO_AccId2 = modFunc.FixLong(Rw["SO_AccId2"]);
                So.SO_Desc = modFunc.FixNull(Rw["SO_Desc"]);
                So.SO_DbtDesc = modFunc.FixNull(Rw["SO_DbtDesc"]);
                So.SO_FirstAmount = modFunc.FixLong(Rw["SO_FirstAmount"]);
                So.SO_RegularAmount = modFunc.FixLong(Rw["SO_RegularAmount"]);
                So.SO_FinalAmount = modFunc.FixLong(Rw["SO_FinalAmount"]);
                So.SO_EndDate = modFunc.FixDate(Rw["SO_EndDate"]);
                So.SO_LastAction = modFunc.FixDate(Rw["SO_LastAction"]);
                // Frequency counts months and is at least 1, so a stored 0 or null does not make
                // the order due on every run.
                So.SO_Frequency = Math.Max(1, modFunc.FixInt(Rw["SO_Frequency"]));
                So.SO_SuccessfulConter = modFunc.FixInt(Rw["SO_SuccessfulConter"]);
                So.SO_TRCode = modFunc.FixInt(Rw["SO_TRCode"]);
                So.SO_DbtTrCode = modFunc.FixInt(Rw["SO_DbtTrCode"]);
                So.SO_Balance = modFunc.FixLong(Rw["SO_Balance"]);
                So.SO_CurBalance = modFunc.FixLong(Rw["SO_CurBalance"]);

                // Unless forced, an order already run waits until LastAction plus Frequency months
                // reaches the business date: last run exactly two months back, it waits with
                // frequency 3 but is due with frequency 2. A default DateTime last action is
                // always due.
                if (!Force && So.SO_LastAction != new DateTime() && So.SO_LastAction.AddMonths(So.SO_Frequency) > BD) continue;
                // Regular 100 and first 150 pay 150 while the counter is 0; later, once the
                // business date plus one period lies past SO_EndDate, SO_FinalAmount is paid
                // instead. A loan with 120 left of a 150 amount pays 120.
                long Amount = So.SO_RegularAmount;
                if (So.SO_SuccessfulConter == 0 && So.SO_FirstAmount > 0) Amount = So.SO_FirstAmount;
                else if (So.SO_FinalAmount > 0 && So.SO_EndDate != new DateTime() && BD.AddMonths(So.SO_Frequency) > So.SO_EndDate) Amount = So.SO_FinalAmount;
                // A loan (or an order with a balance) pays no more than what is left of it.
                if ((Loans || So.SO_Balance > 0) && Amount > So.SO_CurBalance) Amount = So.SO_CurBalance;
                if (Amount <= 0) continue;

                long Tr2 = 0;
                long Tr = p_Glb.Transaction.Internal_TransByCode_Add(So.SO_AccId, So.SO_AccId2, So.SO_TRCode, Amount, ref Tr2, So.SO_DbtTrCode,
                    So.SO_Desc, So.SO_DbtDesc, ValDate: Rn.ValDate, RunStandOrders: false);
                // The order advances only when the transfer got an id and left no error; otherwise
                // it stays due and is tried again on the next run.
                if (Tr > 0 && p_Glb.Vars.p_ErrorNumber == 0)
                    p_Glb.DB.ExecuteNonQuery("UPDATE ECS_StandingOrder SET SO_LastAction=@BD,SO_SuccessfulConter=SO_SuccessfulConter+1,SO_CurBalance=SO_CurBalance-@Amount WHERE SO_Id=@Id",
                        new SqlParameter("@BD", BD), new SqlParameter("@Amount", Amount), new SqlParameter("@Id", So.SO_Id));
            }
            p_Glb.Vars.p_ErrorNumber = ErrNo;
            p_Glb.Vars.p_ErrorAccId = ErrAcc;
            p_Glb.Vars.p_Error_Desc = ErrDesc;
            p_Glb.Transaction.ACC = Acc;
        }
    }
}
