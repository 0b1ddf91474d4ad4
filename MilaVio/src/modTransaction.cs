/*
 * Posts and reverses account movements in a SQL database reached through p_Glb.DB. Each movement
 * is checked against the account master row, balances, user limits, cheque state and currency
 * before it is written to ECS_Transaction_Today and the credit and debit totals in ECS_Master are
 * updated. Failures are reported through the shared p_Glb.Vars.p_ErrorNumber instead of
 * exceptions: entry points clear it, each step runs only while it is zero, and callers read it
 * afterwards. Two-leg transfers post a debit and then a linked credit, while multi-leg entries are
 * first collected with Internal_Item_Clear and Internal_Item_Add in a shared array and then posted
 * by Internal_Kaid_Add under one new group id. Deferred system charges are held as reserves and
 * retried after credits, and a separate method reads per-account balances from a branch's yearly
 * Jet .mdb file.
 */
using System;
using System.Data;
using System.Collections.Generic;

namespace MilaVio
{
    /// <summary>
    /// Every method works through the shared clsGlobal context, and ACC is the only state the class
    /// keeps of its own between calls.
    /// </summary>
    class modTransaction
    {
        /// <summary>
        /// Shared context that supplies the database helper, the session variables (user, branch,
        /// business date, error number) and the cheque, reserve, user and standing-order helpers.
        /// All results and errors pass through it.
        /// </summary>
        private clsGlobal p_Glb;
        /// <summary>
        /// Every TransAdd_Based call zeroes Ac_State, SC07 and SC25 and then fills them from the
        /// posted account's master row. Internal_TransByCode_Add and Internal_Kaid_Add read SC07
        /// and SC25 right after a posting to decide which standing orders to run, so the values
        /// describe the most recent posting attempt.
        /// </summary>
        public clsStructer.Account ACC;
        public modTransaction(clsGlobal glb) { p_Glb = glb; }
        /// <summary>
        /// Returns the balance given by a stored procedure. When Ignore_Res3 is set, a different
        /// procedure is used. A failure returns 0 and sets error 8200.
        /// </summary>
        public Int64 Get_Actual_Balance(Int64 AccId, bool IgnoreZero = false, bool Ignore_Res3 = false, Int64 TrId = 0)
        {
            Int64 RetVal = 0;
            string SQLTxt;
            // Both templates differ only in the procedure name and take AccId as {0} and TrId as
            // {1}. The @Ret output comes back as the single column of the single row read below.
            if (Ignore_Res3)
                SQLTxt = "DECLARE\t@return_value int,@Ret bigint\nEXEC @return_value = [dbo].[ECS_Get_ABalance2]\n@AccId = {0}, @TrId = {1}, @Ret = @Ret OUTPUT\nSELECT  @Ret as N'@Ret'";
            else
                SQLTxt = "DECLARE\t@return_value int,@Ret bigint\nEXEC @return_value = [dbo].[ECS_Get_ABalance]\n@AccId = {0}, @TrId = {1}, @Ret = @Ret OUTPUT\nSELECT  @Ret as N'@Ret'";
            try
            {
                DataTable rs = p_Glb.DB.FillDataTable(string.Format(SQLTxt, AccId, TrId));
                // An empty result makes Rows[0] throw, which lands in the catch. The value is
                // passed through ToString before FixLong.
                RetVal = modFunc.FixLong(rs.Rows[0][0].ToString());
            }
            catch { p_Glb.Vars.p_ErrorNumber = 8200; }
            return RetVal;
        }
        /// <summary>
        /// All three outputs are reset first, so a query failure leaves them at 0 and sets error
        /// 8200.
        /// </summary>
        public void Internal_GetBalanceDetailed(Int64 AccId, ref Int64 BL, ref Int64 FA, ref Int64 Rs, Int64 TrId = 0)
        {
            BL = 0; FA = 0; Rs = 0;
            // The three outputs come back in one row in the order @Balan, @Faci, @Reserved, and
            // the reads below map them to BL, FA and Rs by column position.
            string SQLTxt = "DECLARE @return_value int,@Balan bigint,@Faci bigint,@Reserved bigint\nEXEC @return_value = [dbo].[ECS_Get_ABalance_Det2]\n@AccId = {0}, @TrId = {1},@Balan = @Balan OUTPUT,@Faci = @Faci OUTPUT,@Reserved = @Reserved OUTPUT\nSELECT  @Balan as N'@Balan',@Faci as N'@Faci',@Reserved as N'@Reserved'";
            try
            {
                DataTable rs = p_Glb.DB.FillDataTable(string.Format(SQLTxt, AccId, TrId));
                BL = modFunc.FixLong(rs.Rows[0][0]);
                FA = modFunc.FixLong(rs.Rows[0][1]);
                Rs = modFunc.FixLong(rs.Rows[0][2]);
            }
            catch { p_Glb.Vars.p_ErrorNumber = 8200; }
        }
        /// <summary>
        /// Validates and posts one signed movement on one account: a positive Amount is a credit
        /// and a negative one is a debit. Returns the new TR_Id taken from the identity after the
        /// insert, or 0 when any check fails, with p_ErrorNumber holding the reason. With
        /// Without_Effict set, every check and the currency conversion still run, but nothing is
        /// written and 0 is returned. LinkTr is stored in Tr_LinkTrans: in this class a pair's
        /// credit leg points at its debit leg, group legs carry -1 and other postings carry 0.
        /// </summary>
        private Int64 TransAdd_Based(Int64 AccId, int TransCode, Int64 Amount, long ChqNo = 0, string Detail = "",
                    bool IgnoreBalance = false, Int64 LinkTr = 0, Int64 User2_Id = 0, Int64 Func_Id = 0, int Brn = 0,
                    bool IgnoreUserLimit = false, 
                    double Ex_Rate = 0,
                    bool IgnoreReserve = false,
                    DateTime ValDate = default(DateTime),
                    bool Without_Effict = false)
        
        {
            Int64 RetVal = 0;

            // Each leg starts from a clean error state, so an earlier error is erased here. A
            // caller that chains several postings must read p_ErrorNumber after every call.
            p_Glb.Error_Clear();

            // Zero means the session's value: the current user and the current branch fill in for
            // User2_Id and Brn.
            if (User2_Id == 0)
                User2_Id = p_Glb.Vars.p_Current_User_Id;

            if (Brn == 0)
                Brn = p_Glb.Vars.p_Branch_Id;

            string SQL = "";
            // The single | evaluates both sides. A default or invalid value date falls back to the
            // business date.
            if (ValDate == default(DateTime) | !modFunc.IsDate(ValDate))
                ValDate = p_Glb.Vars.p_Business_Date;

            bool ConfAcc = false;
            string AccNum = "";
            int FrmUsrVal = 0;
            int OnlyResVal = 0;
            int AutoResVal = 0;
            // These are zeroed before any check, so a rejected posting hands 0 flags to the
            // caller, which then runs no standing orders.
            ACC.SC07 = 0;
            ACC.SC25 = 0;
            ACC.Ac_State = 0;
            int CurrencyID = 0;
            Int64 CreditBalance = 0;
            Int64 DebitBalance = 0;
            Int64 Balance = 0;
            Int64 ClimitTemp = 0;
            Int64 DlimitTemp = 0;
            Int64 FlimitTemp = 0;
            double ExRate = 1;
            Int64 Differ = 0;
            bool BalanceSufficient = false;
            bool ChkAccForOpeartion = false;
            // These checks do not stop at the first failure, and each later one overwrites the
            // number. When several fail the last one wins: a zero amount on a non-live session
            // ends as 9210, not 3251.
            if (!p_Glb.Vars.p_Live)
                p_Glb.Vars.p_ErrorNumber =3251;
            if (p_Glb.Obrilio.Acc_Hidden_Level(AccId) > 0) //المستخدم غير مصرح بالتعامل على الحساب
                p_Glb.Vars.p_ErrorNumber = 9111; // الحساب مخفي او سري
            // Zero counts as a credit here, though it is rejected just below.
            int BaseCr_Dr = 1;
            if (Amount < 0)
                BaseCr_Dr = -1; // السحب
            if (Amount == 0)
                p_Glb.Vars.p_ErrorNumber = 9210; // لا يمكن ادراج قيدة له لا يوجد بها مبلغ بحالة الصفر


            if (p_Glb.Vars.p_ErrorNumber == 0)
            {

                // FrmUsrVal (Ma_SC01) picks which direction is balance-checked below, and
                // OnlyResVal (Ma_SC02) decides whether a shortfall is refused. AutoResVal
                // (Ma_SC06) drives the user-limit check and the rate choice, Ma_SC08 enables the
                // customer-notes check, and SC07 and SC25 go to ACC for standing orders.
                DataTable Rs_One = p_Glb.DB.FillDataTable(string.Format("select Ma_ACNum,Ma_Ccy,Ma_Name,Ma_AcState,Ma_ConfAcc,Ma_SC01,Ma_SC02,Ma_SC06,Ma_SC07,Ma_SC08,Ma_SC25,Ma_CBalance,Ma_DBalance,Ma_AccType from ECS_Master where Ma_AccId={0}", AccId));
                if (Rs_One.Rows.Count == 0)
                    p_Glb.Vars.p_ErrorNumber = 9100; // رقم الحساب غير صحيح
                else 
                {


                    AccNum = modFunc.FixNull(Rs_One.Rows[0]["Ma_AcNum"]);
                    CurrencyID = modFunc.FixInt(Rs_One.Rows[0]["Ma_Ccy"]);
                    ACC.Ac_State = modFunc.FixInt(Rs_One.Rows[0]["Ma_AcState"]);
                    ConfAcc = modFunc.FixBool(Rs_One.Rows[0]["Ma_ConfAcc"]);
                    FrmUsrVal = modFunc.FixInt(Rs_One.Rows[0]["Ma_SC01"]);
                    OnlyResVal = modFunc.FixInt(Rs_One.Rows[0]["Ma_SC02"]);
                    AutoResVal = modFunc.FixInt(Rs_One.Rows[0]["Ma_SC06"]);
                    ACC.SC07 = modFunc.FixInt(Rs_One.Rows[0]["Ma_SC07"]);
                    ACC.SC25 = modFunc.FixInt(Rs_One.Rows[0]["Ma_SC25"]);
                    ChkAccForOpeartion = modFunc.FixInt(Rs_One.Rows[0]["Ma_SC08"]) > 0;
                    CreditBalance = modFunc.FixLong(Rs_One.Rows[0]["Ma_CBalance"]);
                    DebitBalance = modFunc.FixLong(Rs_One.Rows[0]["Ma_DBalance"]);
                    // Type 1 clears AutoResVal. That exempts the account from the user-limit
                    // refusal and swaps which rate column a foreign-currency posting uses.
                    int AccTypeN = modFunc.FixInt(Rs_One.Rows[0]["Ma_AccType"]);
                    if (AccTypeN == 1) // حساب لا توجد به فوائد حساب صندوق
                        AutoResVal = 0;

                    // Credits accumulate in the credit total and debits, which are negative, in
                    // the debit total, so their sum is the net balance: 5000 + (-1200) = 3800.
                    Balance = CreditBalance + DebitBalance;




                    // An unconfirmed account (9101) or the session user's own account (9201)
                    // blocks posting. When more than one check fails, the later check replaces the
                    // earlier number.
                    if (!ConfAcc) // حساب غير مؤكد
                        p_Glb.Vars.p_ErrorNumber = 9101;
                    if (p_Glb.Vars.p_Current_User_AccId == AccId)//لا يمكن اجراء حركة على حساب المستخدم
                        p_Glb.Vars.p_ErrorNumber =  9201;
                    // A state of 9 is also above 0, so it first gets 9103 and is then replaced by
                    // 9029. Every other positive state ends as 9103.
                    if (ACC.Ac_State >0)// آلحساب مغلق
                    {
                        p_Glb.Vars.p_ErrorNumber = 9103;// الحساب مغلق
                    }
                    if (ACC.Ac_State == 9) // الحساب بحالة انتظار
                    {
                        p_Glb.Vars.p_ErrorNumber = 9029;
                    }
                }
            }
            string Note = "";
      
        // This check runs only for accounts whose SC08 is positive. Any note with CN_Ignore = 1
        // whose end date is on or after the business date blocks the posting with 9104, and the
        // largest note text is kept in Note.
        if (p_Glb.Vars.p_ErrorNumber == 0 & ChkAccForOpeartion)
            {
                SQL = "SELECT COUNT(CN_Id)AS cn, MAX(CN_Notes) AS note FROM ECS_Customer_Notes WHERE(CN_AccId = {0})AND(CN_Ignore = 1)AND(CN_EDate >= CONVERT(DATETIME,'{1} 00:00:00',102))";

                DataTable Tbl = p_Glb.DB.FillDataTable(string.Format(SQL, AccId, p_Glb.Vars.p_Business_Date.ToString("yyyy-MM-dd")));
                if (Tbl.Rows.Count > 0)
                {
                    int cnn = modFunc.FixInt(Tbl.Rows[0]["cn"]);
                    if (cnn > 0)
                    {
                        Note = modFunc.FixNull(Tbl.Rows[0]["note"]);
                        p_Glb.Vars.p_ErrorNumber = 9104;
                    }

                }
            }




            if (p_Glb.Vars.p_ErrorNumber == 0)
            {
                long BL = 0;
                long FA = 0;
                Int64 Reserved = 0;
                // The detailed balance query, which includes facility and reserved amounts, runs
                // only when the movement goes against the account's allowed direction. Otherwise
                // the stored credit plus debit total is used, and FA and Reserved stay 0.
                if (FrmUsrVal * BaseCr_Dr == -1)
                    Internal_GetBalanceDetailed(AccId, ref BL, ref FA, ref Reserved, TransCode);
                else
                    BL = Balance;
                // With FrmUsrVal -1 the bound is on the credit side: debits always pass, and a
                // credit passes only if Differ + Amount <= 0. With BL -1000, FA 0 and Reserved 0,
                // a credit of 300 gives -700 and passes, while a credit of 1500 gives 500 and
                // fails.
                if (FrmUsrVal == -1)
                {
                    if (IgnoreReserve)
                        Differ = BL + FA;
                    else
                        Differ = (BL + FA) - Reserved;
                    if (BaseCr_Dr == -1)
                        BalanceSufficient = true;
                    else
                        BalanceSufficient = (Differ + Amount) <= 0;
                }
                else
                {
                    // Every other FrmUsrVal bounds debits instead. At 0 the stored Balance is
                    // used, so a balance of 400 allows a debit of -400 (0 >= 0) but not -401. At 1
                    // the detailed figures apply: BL 400, FA 200 and Reserved 50 give Differ 550,
                    // which is enough for -550.
                    if (IgnoreReserve)
                        Differ = BL + FA;
                    else
                        Differ = (BL + FA) - Reserved;
                    if (BaseCr_Dr == 1)
                        BalanceSufficient = true;
                    else
                        BalanceSufficient = (Differ + Amount) >= 0;
                }
            }
            // A shortfall is an error in only two cases: a nonzero OnlyResVal always gives 9216,
            // and with OnlyResVal 0 only a FrmUsrVal of -1 gives 9215. Any other account posts
            // despite the shortfall. A failed detailed-balance query has already set 8200 and
            // skips this check.
            if (p_Glb.Vars.p_ErrorNumber ==0 && ! IgnoreBalance && !BalanceSufficient)
            {
                if (OnlyResVal == 0)
                {
                   
                    if (FrmUsrVal == -1)
                        p_Glb.Vars.p_ErrorNumber = 9215;// العملية مخالفة لشروط فتح الحساب (حساب جاري سحب)
                }
                else
                {
                    p_Glb.Vars.p_ErrorNumber = 9216;// هذه العملية مخالفة لرصيد الحساب  لا يوجد رصيد لأقتصاص مباشر
                }
            }
            // The current user's limits come from the session, and any other user's come from
            // Get_User_Limit. The else branch also runs when an error is already set.
            if (p_Glb.Vars.p_ErrorNumber == 0 & User2_Id == p_Glb.Vars.p_Current_User_Id)
            {
                ClimitTemp = p_Glb.Vars.p_Current_User_CLimit;
                DlimitTemp = p_Glb.Vars.p_Current_User_DLimit;
            }
            else
            {
                p_Glb.Users.Get_User_Limit(User2_Id, ref ClimitTemp, ref DlimitTemp, ref FlimitTemp);
            }
            // This parses as (no error & limits not ignored) && (credit above CLimit | debit whose
            // size exceeds |DLimit|). Even then, only accounts with a nonzero AutoResVal are
            // refused with 9204. A credit of 20000 against a limit of 10000 fails there, but
            // passes when AutoResVal is 0.
            if (p_Glb.Vars.p_ErrorNumber == 0 & !IgnoreUserLimit && (BaseCr_Dr == 1 & Amount > ClimitTemp) | (BaseCr_Dr == -1 & Math.Abs(Amount) > Math.Abs(DlimitTemp)))
                if (AutoResVal != 0)
                    p_Glb.Vars.p_ErrorNumber = 9204;

            // Cheque states 9, 1 and -1 map to 9712, 9702 and 9700, and any other state above 1
            // except 7 gives 9701. States 0 and 7, and states below -1, let the posting through.
            if (p_Glb.Vars.p_ErrorNumber == 0 && ChqNo != 0)
            {
                int CHK_State = p_Glb.Cheque.Internal_Chq_Get_State(AccId, ChqNo);
                if (CHK_State == 9)
                    p_Glb.Vars.p_ErrorNumber = 9712;
                if (CHK_State == 1)
                    p_Glb.Vars.p_ErrorNumber = 9702;
                if (CHK_State == -1)
                    p_Glb.Vars.p_ErrorNumber = 9700;
                if (CHK_State > 1 & CHK_State != 7 & CHK_State != 9)
                    p_Glb.Vars.p_ErrorNumber = 9701;
            }
            // This equivalent amount is stored as TR_EQAmount. It equals Amount unless the
            // account's currency differs from the default currency.
            Int64 Trans_AccAm = Amount;
            if (p_Glb.Vars.p_ErrorNumber == 0)
            {
                if (CurrencyID != p_Glb.Vars.p_DefCurrency)
                {
                    // An explicit rate wins. Otherwise, with AutoResVal 0 a debit reads CCY_Rate2
                    // and a credit reads CCY_Rate1, and with a nonzero AutoResVal the two columns
                    // are swapped.
                    if (Ex_Rate != 0)
                        ExRate = Ex_Rate;
                    else
                    {
                        if (AutoResVal == 0 & BaseCr_Dr == -1)// حساب عميل أب
                            ExRate = Get_Rate(CurrencyID, 2);
                        if (AutoResVal == 0 & BaseCr_Dr == 1)// حساب عميل أب
                            ExRate = Get_Rate(CurrencyID, 1);
                        if (AutoResVal != 0 & BaseCr_Dr == -1)// حساب عميل أب
                            ExRate = Get_Rate(CurrencyID, 1);
                        if (AutoResVal != 0 & BaseCr_Dr == 1)// حساب عميل أب
                            ExRate = Get_Rate(CurrencyID, 2);
                    }
                    // A missing rate leaves ExRate at 0 and sets 9217. The conversion below still
                    // runs and yields 0, but the error skips every write.
                    if (ExRate == 0)
                        p_Glb.Vars.p_ErrorNumber = 9217; // لا يوجد خصم مبلغ قيمة المبلغ بالعملة المحلية وذلك لعدم وجود سعر بيع لهذا الصنف بالنسبة للعملة المحلية
                    // Rounds the rate to ten decimal places by formatting it and parsing it back.
                    double ExRate_T = modFunc.FixDouble(modFunc.Format("0.0000000000", ExRate, 1));
                    int CCY_NT_Power = 0, CCY_NDeg = 0;
                    string CCyNam = "", CCyFormat = "", CCySymbol = "";

                    p_Glb.Obrilio.int_fill_CCY_Details(CurrencyID, ref CCyNam, ref CCyFormat, ref CCY_NT_Power, ref CCySymbol);

                    // Integer division of the default currency's power by the account currency's
                    // power scales the minor units. Powers of 1000 and 100 give 10, so an amount
                    // of 2500 at rate 3.5 becomes 10 * 2500 * 3.5 = 87500. A currency power larger
                    // than the default gives 0 here, and so a 0 equivalent; a power of 0 throws.
                    CCY_NDeg = p_Glb.Vars.p_DefCurrency_Power / CCY_NT_Power;
                    Trans_AccAm = modFunc.FixLong((CCY_NDeg * Amount * ExRate_T));
                }
            }

            // Without_Effict stops here: the checks above have run, nothing is written and RetVal
            // stays 0.
            if (!Without_Effict)
            {
                if (p_Glb.Vars.p_ErrorNumber == 0)
                {
                    // TR_Balance records Balance + Amount, the stored net total after this
                    // posting, not the detailed figure used for the check. Tr_Df starts at 0
                    // (TransDelete_Based sets it to 100), TR_EntryMode takes p_App_Id and
                    // TR_SaveTime takes the server clock.
                    SQL = "INSERT INTO ECS_Transaction_Today (TR_AccId, TR_AcNum, TR_AccCcy, TR_Date, TR_Code, TR_Amount, TR_Rate, TR_EQAmount, TR_Balance, TR_EntryMode, TR_Ws_Id, TR_User, TR_User2, TR_SaveTime,Tr_Df, Tr_LinkTrans, Tr_Func,TR_ValueDate,TR_Branch)";
                    SQL += "VALUES ({0}, N'{1}', {2}, CONVERT(DATETIME, '{3} 00:00:00', 102), {4}, {5}, {6}, {7}, {8}, {9}, N'{10}', {11}, {12}, CONVERT(DATETIME, '{13}', 102), {14}, {15}, {16}, CONVERT(DATETIME, '{17}', 102), {18})";
                    // Doubling single quotes keeps the text inside its N'...' literal.
                    string AccNumSql = (AccNum ?? "").Replace("'", "''");
                    string WsIdSql = (Convert.ToString(p_Glb.Vars.p_WS_Id) ?? "").Replace("'", "''");
                    SQL = string.Format(SQL, AccId, AccNumSql, CurrencyID, p_Glb.Vars.p_Business_Date.ToString("yyyy-MM-dd"), TransCode,
                            Amount, ExRate, Trans_AccAm, Balance + Amount, p_Glb.Vars.p_App_Id, WsIdSql, p_Glb.Vars.p_Current_User_Id, User2_Id, p_Glb.Obrilio.internal_GetServerDateTime().ToString("yyyy-MM-dd HH:mm:ss"), 0, LinkTr, Func_Id, ValDate.ToString("yyyy-MM-dd 00:00:00"), Brn);
                    // The identity of this insert becomes the returned id. A failed insert leaves
                    // RetVal at 0 with error 8200.
                    if (p_Glb.DB.ExecuteNonQuery(SQL))
                        RetVal = p_Glb.DB.IDENTITY();
                    else
                        p_Glb.Vars.p_ErrorNumber = 8200;
                }
                // A details row is written only for a posted leg that has a cheque number or
                // description text, and the cheque number goes in TD_Chq.
                if ((p_Glb.Vars.p_ErrorNumber == 0 && RetVal > 0)&& (ChqNo != 0 | !(string.IsNullOrEmpty(Detail))))
                {
                    string DetailSql = (Detail ?? "").Replace("'", "''");
                    if (ChqNo == 0)
                        SQL = string.Format("INSERT INTO ECS_Transaction_Details_Today(TD_Id,TD_Desc)VALUES({0},N'{1}')", RetVal,DetailSql);
                    else
                        SQL = string.Format("INSERT INTO ECS_Transaction_Details_Today(TD_Id,TD_Desc,TD_Chq)VALUES({0},N'{1}',N'{2}')", RetVal, DetailSql,ChqNo);
                    p_Glb.DB.ExecuteNonQuery(SQL);
                    if (p_Glb.Vars.p_ErrorNumber == 0 && ChqNo != 0)
                    {
                        // The first reserve found for this cheque on the account is released, and
                        // then the cheque is marked used. A nonzero code from
                        // Internal_Chq_Set_To_Use becomes p_ErrorNumber, which skips the
                        // ECS_Master update below while RetVal keeps the inserted id.
                        DataTable Rs_Temp = p_Glb.DB.FillDataTable(string.Format("SELECT RB_Id FROM ECS_V_Reserve WHERE RB_AccId={0} AND RD_Chq_No= N'{1}'", AccId, ChqNo));
                        if (Rs_Temp.Rows.Count > 0)
                        {
                            Int64 Rsid = modFunc.FixLong(Rs_Temp.Rows[0]["RB_Id"]);
                            p_Glb.Resierve.InternalReserveDelete(AccId, Rsid);
                        }
                        Int64 ChqErr = p_Glb.Cheque.Internal_Chq_Set_To_Use(AccId, ChqNo);
                        if (ChqErr != 0) p_Glb.Vars.p_ErrorNumber = ChqErr;
                    }
                }
                if (p_Glb.Vars.p_ErrorNumber == 0)
                {
                    // The totals are rewritten from the values read at the start plus this amount.
                    // A credit total of 5000 and a debit total of -1200 with a posting of -300
                    // become 5000 and -1500, and Ma_LastTrId records the new id.
                    if (BaseCr_Dr == 1)
                    {
                        CreditBalance = CreditBalance + Amount;
                    }
                    else
                    {
                        DebitBalance = DebitBalance + Amount;
                    }

                    SQL = string.Format("UPDATE ECS_Master SET Ma_CBalance={0},Ma_DBalance={1},Ma_LastTrId={2},Ma_LastTrDate = CONVERT(DATETIME,'{3} 00:00:00',102)WHERE Ma_AccId={4}", CreditBalance, DebitBalance, RetVal,p_Glb.Vars.p_Business_Date.ToString("yyyy-MM-dd"), AccId);
                    p_Glb.DB.ExecuteNonQuery(SQL);
                }
            }

            return RetVal;
        }
        /// <summary>
        /// Returns column CCY_Rate&lt;RateNo&gt; of the currency row, so RateNo 1 and 2 read
        /// CCY_Rate1 and CCY_Rate2. An unknown currency returns 0, which TransAdd_Based reports as
        /// 9217.
        /// </summary>
        public double Get_Rate(int CcyId, int RateNo)
        {
            double ret = 0;
            string rateN = "CCY_Rate" + RateNo.ToString().Trim();
            DataTable RS = p_Glb.DB.FillDataTable(string.Format("SELECT {1} FROM ECS_Currency WHERE(CCY_Id = {0})", CcyId, rateN));
            if (RS.Rows.Count > 0)
                ret = modFunc.FixDouble(RS.Rows[0][0]);
            return ret;
        }
        /// <summary>
        /// Computes a fee for T_Amount from tier T_Id. Bands are read in order of their lower
        /// bound, and the first band that contains the amount supplies Td_Value: a rate when the
        /// band's Td_Type is 0, a fixed value otherwise. The result is then clamped to the tier's
        /// maximum and minimum, each ignored when 0. Returns 0 when the tier has no rows.
        /// </summary>
        public Int64 internal_GetTier(string T_Id, Int64 T_Amount = 1, int T_Period = 0)
        {
            double T_val = 0;
            string T_IdSql = (T_Id ?? "").Replace("'", "''");

            DataTable RS_General = p_Glb.DB.FillDataTable(string.Format("SELECT COUNT(Td_Type) FROM (SELECT Td_Type FROM ECS_Tier_Details WHERE (Td_Id = N'{0}') GROUP BY Td_Type)AS TBL", T_IdSql));
            if (RS_General.Rows.Count > 0)
            {
                bool proprt_T = (modFunc.FixInt(RS_General.Rows[0][0]) == 2);
                RS_General = p_Glb.DB.FillDataTable(string.Format("SELECT Ti_Max,Ti_MinVal,Td_First_Value,Td_Last_Value,Td_Value,Td_Type FROM ECS_V_Tier WHERE Ti_Id = N'{0}' ORDER BY Td_First_Value", T_IdSql));

                if (RS_General.Rows.Count > 0)
                {
                    // Ti_Max and Ti_MinVal come from the first row. Like the band bounds, they are
                    // scaled by the default currency power so they compare with T_Amount in minor
                    // units; Td_Value itself is not scaled.
                    long Max_R = modFunc.FixLong(RS_General.Rows[0]["Ti_Max"]) * p_Glb.Vars.p_DefCurrency_Power;
                    long Min_R = modFunc.FixLong(RS_General.Rows[0]["Ti_MinVal"]) * p_Glb.Vars.p_DefCurrency_Power;
                    Int64 From_Val_T = T_Amount;
                    int f, t;

                    t = RS_General.Rows.Count - 1;
                    for (f = 0; f <= t; f++)
                    {
                        Int64 T_S_T = modFunc.FixLong(RS_General.Rows[f]["Td_First_Value"]) * p_Glb.Vars.p_DefCurrency_Power;
                        Int64 T_E_T = modFunc.FixLong(RS_General.Rows[f]["Td_Last_Value"]) * p_Glb.Vars.p_DefCurrency_Power;
                        // A Td_Last_Value of 0 makes the band open-ended. The break leaves f on
                        // the matching row. Without a match, f ends at Rows.Count, the check below
                        // is skipped and T_val stays 0, so only a nonzero minimum can lift it.
                        if (T_E_T != 0)
                        {
                            if (From_Val_T >= T_S_T && From_Val_T <= T_E_T)
                            {
                                T_val = modFunc.FixDouble(RS_General.Rows[f]["Td_Value"]);
                                break;
                            }
                        }
                        else
                        {
                            if (From_Val_T >= T_S_T)
                            {
                                T_val = modFunc.FixDouble(RS_General.Rows[f]["Td_Value"]);
                                break;
                            }
                        }
                    }
                    // With a power of 1000, an amount of 200000 in a type 0 band of value 0.01
                    // gives 2000. A Ti_Max of 1 makes Max_R 1000, so the fee is clamped to 1000.
                    if (f < RS_General.Rows.Count && modFunc.FixInt(RS_General.Rows[f]["Td_Type"]) == 0)
                        T_val = T_Amount * T_val;

                    if (Max_R != 0 & T_val > Max_R)
                        T_val = Max_R;

                    if (Min_R != 0 & T_val < Min_R)
                        T_val = Min_R;
                }
            }
            // Convert.ToInt64 rounds to the nearest whole number with halves going to even, so 2.5
            // becomes 2.
            return Convert.ToInt64(T_val);
        }
        /// <summary>
        /// Moves Amount from DbtAccId to CrdAccId as two postings: the debit leg first, then a
        /// credit leg whose Tr_LinkTrans points at the debit's id. On success it returns the credit
        /// id and puts the debit id in Trans2_Id. Otherwise it returns what the failing leg
        /// returned, usually 0, and sets p_ErrorAccId to that leg's account. Trans_D_Code and
        /// DDescription default to the credit leg's values.
        /// </summary>
        public Int64 Internal_TransByCode_Add(Int64 CrdAccId, Int64 DbtAccId, int Trans_C_Code, Int64 Amount, ref Int64 Trans2_Id,
                    int Trans_D_Code = 0, string CDescription = "", string DDescription = "", long ChequeNo = 0, int Brn = 0,
                    DateTime ValDate = default(DateTime), Int64 User2Id = 0, bool IgnoreBal = false, bool IgnoreReserve = false,
                    Int64 Func = 1603,
                    double Ex_Rate = 0,
                    bool RunStandOrders = true
                    )
        {

            Int64 RetVal = 0;
            Int64 Trans1 = 0;
            Int64 TempTr2 = 0;
            Trans2_Id = 0;
            p_Glb.Error_Clear();
            if (Trans_D_Code == 0)
                Trans_D_Code = Trans_C_Code;

            if (modFunc.FixNull(DDescription) == "")
                DDescription = CDescription;
            // The sign is dropped, so both -500 and 500 post -500 on the debit account and +500 on
            // the credit account.
            Amount = Math.Abs(Amount);
            // User limits are always checked here (IgnoreUserLimit is false), and IgnoreBal and
            // IgnoreReserve apply to both legs.
            TempTr2 = TransAdd_Based(DbtAccId, Trans_D_Code, Amount * -1, ChequeNo, DDescription, IgnoreBal,0,User2Id,Func,Brn,false,Ex_Rate,IgnoreReserve,ValDate);
            if (p_Glb.Vars.p_ErrorNumber > 0)
            {
                RetVal = TempTr2;
                p_Glb.Vars.p_ErrorAccId = DbtAccId;
            }
            // The credit leg is attempted only when the debit leg returned an id.
            if (TempTr2 > 0)
            {
                Trans1 = TransAdd_Based(CrdAccId, Trans_C_Code, Amount, 0, CDescription, IgnoreBal , TempTr2, User2Id, Func, Brn, false, Ex_Rate, IgnoreReserve, ValDate);
                if (p_Glb.Vars.p_ErrorNumber > 0)
                {
                    RetVal = Trans1;
                    p_Glb.Vars.p_ErrorAccId = CrdAccId;
                }
            }
            if (TempTr2 > 0 & Trans1 > 0)
            {
                // ACC now holds the credit account's flags from the second TransAdd_Based call.
                // Exceptions from the standing-order runs are swallowed and the transfer stands;
                // each flag is zeroed only after its run returns normally.
                if (RunStandOrders & ACC.SC25 > 0)
                {
                    try
                    {
                        p_Glb.StandingOrder.Run_Loans_StandingOrder(new clsStructer.RunOrder() { AccId = CrdAccId, TransCode = Trans_C_Code, ValDate = ValDate, AcState = ACC.Ac_State, Amount = Amount });
                        ACC.SC25 = 0;
                    }
                    catch (Exception)
                    { }
                }
                if (RunStandOrders & ACC.SC07 > 0)
                {
                    try
                    {
                        clsStructer.RunOrder Rn = new clsStructer.RunOrder() { AccId = CrdAccId, TransCode = Trans_C_Code, ValDate = ValDate, AcState = ACC.Ac_State, Amount = Amount };
                        p_Glb.StandingOrder.Internal_Run_St_Order_ByTrans(Rn, false, 0);

                        ACC.SC07 = 0;
                    }
                    catch (Exception)
                    { }

                }
                // Retries deferred charges on the credited account. Internal_AddSystemCharge
                // passes IgnoreReserve true, which keeps this from recursing. The retry clears and
                // may set p_ErrorNumber, so the transfer's success shows in the returned id.
                if (! IgnoreReserve)
                Internal_Check_System_Charge_Res(CrdAccId);
                RetVal = Trans1;
                Trans2_Id = TempTr2;
            }

            return RetVal;
        }
        /// <summary>
        /// Runs ECS_Get_Linked_Trans and reads Tr_Id and Tr_LinkTrans from its result. When the
        /// first row's link is not -1, a second row is read as well. Returns the first id if it is
        /// nonzero and not TrId, else the second. Any exception, such as a missing column or a
        /// missing second row, returns 0.
        /// </summary>
        public long internal_Get_Trans_Link(long TrId)
        {
            string SQL = "DECLARE\t@return_value int\nEXEC\t@return_value = [dbo].[ECS_Get_Linked_Trans]\n@TrID = {0}\nSELECT 'Return Value' = @return_value";
            long ret = 0;
            try
            {
                DataTable Rs = p_Glb.DB.FillDataTable(string.Format(SQL, TrId));
                long id = modFunc.FixLong(Rs.Rows[0]["Tr_Id"]);
                long id2 = 0;
                long LinkTrans = modFunc.FixLong(Rs.Rows[0]["Tr_LinkTrans"]);
                if (LinkTrans != -1)
                    id2 = modFunc.FixLong(Rs.Rows[1]["Tr_Id"]);

                if (id != 0 & id != TrId)
                    ret = id;
                else
                    ret = id2;
            }
            catch (Exception)
            { }
            return ret;
        }
        /// <summary>
        /// Reverses one posting of the business date. After its checks it marks the row deleted
        /// (TR_DF 100), undoes cheque use and backs the amount out of the master totals. It returns
        /// the row's Tr_LinkTrans even when a check fails: the debit id for a pair's credit leg, -1
        /// for group legs and 0 otherwise. Internal_TransByCode_Delete uses that value to reach the
        /// other leg. With Without_Effict only the checks run, plus a check that the cheque is
        /// still used.
        /// </summary>
        public Int64 TransDelete_Based(Int64 Trans_Id, bool ignoreBalance = false, bool IgnoreInternalAcc = false,bool Without_Effict= false)
        {
            Int64 AccId = 0;
            Int64 Amount = 0;
            Int64 ChqId = 0, ChqNo = 0,BalansVal=0;
            int Sc1 = 0;
            int Sc2 = 0;
            int AutoRes = 0;
            bool InternalAcc = false;
            int Trcode = 0;
            DateTime Date = default(DateTime);
            Int64 LinkTrndId = 0;
            Int64 TempAudUser=0;
            Int64 User = 0;
            Int64 NCBalance=0;
            Int64 NDBalance=0;

            p_Glb.Error_Clear();
            if (!p_Glb.Vars.p_Live)
                p_Glb.Vars.p_ErrorNumber = 3251;
            if (p_Glb.Vars.p_ErrorNumber == 0)
            {
                // TR_DF < 100 excludes rows that are already deleted, so deleting twice gives
                // 9200. The left join brings the cheque number when a details row exists.
                string SQL = "SELECT TR_Id,TR_Date,TR_AccId,TR_Amount,Ma_Sc01,Ma_Sc02,TR_Code,Ma_Sc06,Ma_Audit,Ma_AccType,TR_AudUser,TR_User,Ma_CBalance,Ma_DBalance,Tr_LinkTrans,TD_Chq,TD_Id FROM ECS_Transaction_Today INNER JOIN ECS_Master  ON TR_AccId = Ma_AccId LEFT OUTER JOIN ECS_Transaction_Details_Today ON TR_Id = TD_Id WHERE TR_DF<100 and TR_Id={0}";

                DataTable rs = p_Glb.DB.FillDataTable(string.Format(SQL, Trans_Id));
                if (rs.Rows.Count == 0)
                    p_Glb.Vars.p_ErrorNumber = 9200;
                else
                {
                    AccId = modFunc.FixLong(rs.Rows[0]["TR_AccId"]);
                    Sc1 = modFunc.FixInt(rs.Rows[0]["Ma_Sc01"]);
                    Sc2 = modFunc.FixInt(rs.Rows[0]["Ma_Sc02"]);
                    AutoRes = modFunc.FixInt(rs.Rows[0]["Ma_Sc06"]);
                    // An Ma_Audit above 0 marks an internal account. Together with an AutoRes of 0
                    // and IgnoreInternalAcc, it skips the balance check.
                    InternalAcc = modFunc.FixLong(rs.Rows[0]["Ma_Audit"]) > 0;
                    Trcode = modFunc.FixInt(rs.Rows[0]["Tr_Code"]);
                    Amount = modFunc.FixLong(rs.Rows[0]["TR_Amount"]);
                    Date = modFunc.FixDate(rs.Rows[0]["TR_Date"], default(DateTime));
                    TempAudUser = modFunc.FixLong(rs.Rows[0]["TR_AudUser"]);
                    User = modFunc.FixLong(rs.Rows[0]["TR_User"]);
                    NCBalance = modFunc.FixLong(rs.Rows[0]["Ma_CBalance"]);
                    NDBalance = modFunc.FixLong(rs.Rows[0]["Ma_DBalance"]);
                    LinkTrndId = modFunc.FixLong(rs.Rows[0]["Tr_LinkTrans"]);
                    ChqNo = modFunc.FixLong(rs.Rows[0]["TD_Chq"]);
                    ChqId = modFunc.FixLong(rs.Rows[0]["TD_Id"]);
                    int AccTypeVal = modFunc.FixInt(rs.Rows[0]["Ma_AccType"]);
                    if (AccTypeVal == 1) // حساب لا توجد به فوائد حساب صندوق
                        AutoRes = 0;
                }
            }
            // This is set even when the row was not found, in which case AccId is 0.
            p_Glb.Vars.p_ErrorAccId = AccId;
            // Only postings dated on the current business date can be reversed.
            if (p_Glb.Vars.p_ErrorNumber ==0 && Date != p_Glb.Vars.p_Business_Date)
                p_Glb.Vars.p_ErrorNumber = 9206;
            // The check runs only when Sc1 and the amount share a sign, which also rules out a
            // zero amount in the division below. With Sc1 1 and a balance of 800, deleting a
            // credit of 1000 gives -200 and error 9216. With Sc1 -1 and a balance of -300,
            // deleting a debit of -500 gives (-300 + 500) * -1 = -200 and error 9215.
            if (p_Glb.Vars.p_ErrorNumber == 0 & (Sc1 * Amount) > 0)
            {
                BalansVal = Get_Actual_Balance(AccId, true, false, Trcode);
                int BaseCr_DrEranse = (int)(Amount / Math.Abs(Amount));
                if (!(IgnoreInternalAcc & AutoRes == 0 & InternalAcc))
                        if (!ignoreBalance)
                           if(BaseCr_DrEranse * Sc1 == 1 & (BalansVal - Amount) * Sc1 < 0)
                             if (Sc1== -1)
                                p_Glb.Vars.p_ErrorNumber = 9215;// حركة سحب العملية مخالفة لشروط الحساب
                            else
                                p_Glb.Vars.p_ErrorNumber = 9216;// حركة إيداع العملية مخالفة لشروط الحساب
                          
            }
            // A posting confirmed by a user (TR_AudUser set) can no longer be deleted.
            if (p_Glb.Vars.p_ErrorNumber == 0 && TempAudUser > 0)
                p_Glb.Vars.p_ErrorNumber = 9205;// الحركة مؤكدة بواسطة مستخدم أخر
            if (p_Glb.Vars.p_ErrorNumber == 0 && p_Glb.Vars.p_Current_User_AccId == AccId)
                p_Glb.Vars.p_ErrorNumber = 9201;
            // In edit mode 1, users may not delete a posting they entered themselves.
            if (p_Glb.Vars.p_ErrorNumber == 0 && p_Glb.Vars.p_Mode_User_Edit == 1 && User == p_Glb.Vars.p_Current_User_Id)// لا يمكن حذف العملية
               p_Glb.Vars.p_ErrorNumber = 9208;// لا يمكن حذف الحركة لقيد العملية التي قام بادراجهاأنت
            // A failed update is detected through p_Error_Desc rather than the return value, and
            // it becomes 9000.
            if (p_Glb.Vars.p_ErrorNumber == 0 & ! Without_Effict)
            {
                string SQL = "UPDATE ECS_Transaction_Today SET TR_DF={1},TR_AudUser={2} WHERE TR_Id={0}";

                p_Glb.DB.ExecuteNonQuery(string.Format(SQL, Trans_Id, 100, 0));
                if (p_Glb.Vars.p_Error_Desc !="")
                    p_Glb.Vars.p_ErrorNumber = 9000;
            }
            // Returns the cheque to unused. A failure gives 9219 and skips the totals update
            // below.
            if (p_Glb.Vars.p_ErrorNumber == 0 & ChqNo != 0 & !Without_Effict)
            {
               // الشيك مسحوب
                if (!p_Glb.Cheque.Internal_Chq_Undo_Use(AccId, ChqNo))
                    p_Glb.Vars.p_ErrorNumber = 9219;
            }
            if (p_Glb.Vars.p_ErrorNumber == 0 & !Without_Effict)
                {
                    // Removing a credit lowers the credit total. Removing a debit, which is
                    // negative, raises the debit total back toward zero.
                    if (Amount > 0)
                        NCBalance -= Amount;
                    else
                        NDBalance -= Amount;
                    string SQL = "UPDATE ECS_Master SET Ma_CBalance = {1},Ma_DBalance={2} WHERE(Ma_AccId={0})";

                    p_Glb.DB.ExecuteNonQuery(string.Format(SQL, AccId, NCBalance, NDBalance));
                }
            // The dry run only confirms that the cheque is still in state 1.
            if (p_Glb.Vars.p_ErrorNumber == 0 & ChqNo != 0 & Without_Effict)
            {
                // التأكد من ان الشيك مستخدم من قبل
                if (!(p_Glb.Cheque.Internal_Chq_Get_State(AccId, ChqNo) == 1))
                    p_Glb.Vars.p_ErrorNumber = 9219;
            }
            return LinkTrndId;
        }
        /// <summary>
        /// Reverses a pair. It looks through the posting and the rows linked to it for a different
        /// id, and deletes that one first. When that succeeded, it then deletes the link id that
        /// deletion returns. Returns true only if no error is left.
        /// </summary>
        public bool Internal_TransByCode_Delete(Int64 Trans_Id, bool ChkBalance = true, bool IgnoreInternalAcc = false)
        { 
            Int64 Trans1 = Trans_Id;
            // The query returns the given row and any row that links to it, highest link first.
            // For a pair with debit 10 and credit 11 linked to 10, passing 10 finds 11 first,
            // deletes it and then deletes the returned link 10. Passing 11 finds no other row, so
            // it deletes 11 and then 10. The credit leg is removed first either way.
            string SQL = "SELECT ECS_Transaction_Today.TR_Id,ECS_Transaction_Today.Tr_LinkTrans FROM ECS_Transaction_Today  LEFT OUTER JOIN ECS_Transaction_Today AS ECS_Transaction_Today_1 ON ECS_Transaction_Today.Tr_LinkTrans =  ECS_Transaction_Today_1.TR_Id WHERE(ECS_Transaction_Today.TR_Id = {0})OR(ECS_Transaction_Today.Tr_LinkTrans = {0}) ORDER BY ECS_Transaction_Today.Tr_LinkTrans DESC";
            DataTable rs = p_Glb.DB.FillDataTable(string.Format(SQL, Trans_Id));
            Int64 LinkId;
            for (int i = 0; i < rs.Rows.Count; i++)
            {
                long Id = modFunc.FixLong(rs.Rows[i][0]);
                if (Id > 0 && Id != Trans1)
                {
                    Trans1 = Id;
                    break;
                }
            }
            // Cleared after the lookup and before the deletes, so p_ErrorNumber reflects only the
            // deletions.
            p_Glb.Error_Clear();

            
           // ChkBalance is inverted into TransDelete_Based's ignoreBalance. A link of -1 or 0 is
           // not above 0, so group legs and unlinked postings are deleted alone. The return
           // reflects the errors of the last delete that ran.
           LinkId = TransDelete_Based(Trans1, !ChkBalance, IgnoreInternalAcc);
            if (LinkId>0 & p_Glb.Vars.p_ErrorNumber == 0)
                TransDelete_Based(LinkId, !ChkBalance, IgnoreInternalAcc);
            return p_Glb.Vars.p_ErrorNumber == 0;
        }
        public void Internal_Item_Clear()
        {

            // Slot 0 is never used: items occupy index 1 and up, and every reader loops from 1.
            // The array must exist before Internal_Item_Add reads its length, and
            // Internal_Kaid_Add also leaves it in this state.
            p_Glb.Vars.Transaction_AccountArray = new clsStructer.Transaction_Account[1];
            p_Glb.Vars.p_Transaction_AccountArray_Sum = 0;
        }
        /// <summary>
        /// Appends one leg to the shared array, growing it by one element per call, and keeps the
        /// running sum and a same-currency flag that Internal_Kaid_Add checks. A zero currency
        /// means the default currency. A zero code picks the credit or debit code by sign, with
        /// zero counting as credit.
        /// </summary>
        public void Internal_Item_Add(long AccId, Int64 Amount,
                                        string Description = "", int TrCode = 0,
                                        int CCy = 0, long Chque = 0, DateTime DateValue = default(DateTime),
                                        string Ref_Id = "", int BranchId = 0, int Func = 0,
                                        bool IgnoreBalance = false)
        {
            if (CCy == 0)
                CCy = p_Glb.Vars.p_DefCurrency;
            int c = p_Glb.Vars.Transaction_AccountArray.Length;
            Array.Resize(ref p_Glb.Vars.Transaction_AccountArray, c + 1);
            if (TrCode == 0) if (Amount >= 0) TrCode = p_Glb.Vars.p_Tr_Credit; else TrCode = p_Glb.Vars.p_Tr_Debit;
            p_Glb.Vars.Transaction_AccountArray[c].AccId = AccId;
            p_Glb.Vars.Transaction_AccountArray[c].Amount = Amount;
            p_Glb.Vars.Transaction_AccountArray[c].CCY = CCy;
            p_Glb.Vars.Transaction_AccountArray[c].Description = Description;
            p_Glb.Vars.Transaction_AccountArray[c].DateValue = DateValue;
            p_Glb.Vars.Transaction_AccountArray[c].TrCode = TrCode;
            p_Glb.Vars.Transaction_AccountArray[c].Ref_Id = Ref_Id;
            p_Glb.Vars.Transaction_AccountArray[c].BranchId = BranchId;
            p_Glb.Vars.Transaction_AccountArray[c].Chequ = Chque;
            p_Glb.Vars.Transaction_AccountArray[c].Func = Func;
            p_Glb.Vars.Transaction_AccountArray[c].IgnoreBalance = IgnoreBalance;

            // Items of 700, -300 and -400 bring the sum back to 0, which Internal_Kaid_Add
            // requires.
            p_Glb.Vars.p_Transaction_AccountArray_Sum = p_Glb.Vars.p_Transaction_AccountArray_Sum + p_Glb.Vars.Transaction_AccountArray[c].Amount;
            p_Glb.Vars.p_Transaction_AccountArray_CheckCCy = true;
            // The flag is recomputed over all items on every add, against the first item's
            // currency, and one differing item turns it false.
            int FCCy = p_Glb.Vars.Transaction_AccountArray[1].CCY;
            for (int i = 1; i <= p_Glb.Vars.Transaction_AccountArray.Length - 1; i++)
            {
                if (p_Glb.Vars.Transaction_AccountArray[i].CCY != FCCy)
                {
                    p_Glb.Vars.p_Transaction_AccountArray_CheckCCy = false;
                    break;
                }
            }
        }
        /// <summary>
        /// Posts every leg collected by Internal_Item_Add as one entry and returns its new group
        /// id, or 0 on failure with p_ErrorNumber and p_ErrorAccId set. The legs must sum to 0
        /// (9209) and share a currency (9218). After grouping, standing orders queued from credited
        /// accounts run and deferred charges are retried. The array and sum are reset on every
        /// exit, so a retry needs the items added again.
        /// </summary>
        public Int64 Internal_Kaid_Add(string Description,
                                        bool IgnoreReserve = false,
                                        bool IgnoreUserLimit = false,
                                        Int32 Brn = 0, Int64 User2_Id = 0, double Ex_Rate = 0, int Func = 1600
                                        ,Int64 RemoteTrans=0
                                        , bool Without_Effict = false)
        {
            Int64 Ret = 0;
             List<clsStructer.RunOrder> RunList_SWith = new List<clsStructer.RunOrder>();
            List<clsStructer.RunOrder> RunLoan_Master = new List<clsStructer.RunOrder>();


            p_Glb.Error_Clear();
            string Ret_Trans = "", Ret_Refs = "", Ret_Branchs = "";
            Int64 TempTR = 0;
            if (p_Glb.Vars.p_Transaction_AccountArray_Sum != 0)
                p_Glb.Vars.p_ErrorNumber = 9209;
            // A p_ErrorAccId of -1 marks a failure of the whole entry rather than of one leg. A
            // currency error overwrites a sum error.
            p_Glb.Vars.p_ErrorAccId = -1;
            if (!p_Glb.Vars.p_Transaction_AccountArray_CheckCCy)
                p_Glb.Vars.p_ErrorNumber = 9218;
            if (p_Glb.Vars.p_ErrorNumber == 0)
            {
                // LinkTr is -1 for every leg, which marks them as group members rather than pair
                // legs.
                for (int i = 1; i <= p_Glb.Vars.Transaction_AccountArray.Length - 1; i++)
                {
                    long aid = p_Glb.Vars.Transaction_AccountArray[i].AccId;
                    int tc = p_Glb.Vars.Transaction_AccountArray[i].TrCode;
                    Int64 Amo = p_Glb.Vars.Transaction_AccountArray[i].Amount;
                    DateTime dv = p_Glb.Vars.Transaction_AccountArray[i].DateValue;
                    string Desc = p_Glb.Vars.Transaction_AccountArray[i].Description;
                    if (string.IsNullOrEmpty(Desc))
                        Desc = Description;
                    string RefNum = p_Glb.Vars.Transaction_AccountArray[i].Ref_Id;
                    int Brnc = p_Glb.Vars.Transaction_AccountArray[i].BranchId;
                    long Chk = p_Glb.Vars.Transaction_AccountArray[i].Chequ;
                    // An item's own Func and description replace the entry-wide ones only when
                    // they are set.
                    int Func_Val = Func;
                    if (p_Glb.Vars.Transaction_AccountArray[i].Func > 0)
                        Func_Val = p_Glb.Vars.Transaction_AccountArray[i].Func;
                    bool IgnoreBalance = p_Glb.Vars.Transaction_AccountArray[i].IgnoreBalance;
                    // Brn, not the item's BranchId, goes to the posting; the item's branch is used
                    // only for the group row below.
                    TempTR = TransAdd_Based(aid, tc, Amo, Chk, Desc, IgnoreBalance, -1, User2_Id, Func_Val, Brn, IgnoreUserLimit, Ex_Rate, IgnoreReserve, dv, Without_Effict );
                    // Posting stops at the first failing leg, and setting TempTR to 0 keeps the
                    // group from being written.
                    if (p_Glb.Vars.p_ErrorNumber > 0)
                    {
                        TempTR = 0;
                        p_Glb.Vars.p_ErrorAccId = aid;
                        break;
                    }
                    // ACC now describes this leg's account. Only credits queue standing orders,
                    // and those run after the group exists.
                    if (ACC.SC25 != 0 & Amo > 0) RunLoan_Master.Add(new clsStructer.RunOrder() { AccId = aid, TransCode = tc, ValDate = dv, AcState = ACC.Ac_State, Amount = Amo });
                    if (ACC.SC07 != 0 & Amo > 0) RunList_SWith.Add(new clsStructer.RunOrder() { AccId = aid, TransCode = tc, ValDate = dv, AcState = ACC.Ac_State, Amount = Amo });
                    // Ids, references and branches are built as parallel comma lists, each with a
                    // trailing comma that GroupTransactions pads for.
                    Ret_Trans = Ret_Trans + TempTR.ToString() + ",";
                    Ret_Refs = Ret_Refs + RefNum + ",";
                    int br = Brnc;
                    if (br == 0)
                        br = Brn;
                    Ret_Branchs = Ret_Branchs + br.ToString() + ",";

                }
            }
            // TempTR is the last leg's id, positive only when every leg was actually posted.
            // Without_Effict leaves it at 0, so a dry run writes no group and returns 0.
            if (TempTR > 0)
            {
                    Ret = GroupTransactions(Ret_Trans, Ret_Refs, Ret_Branchs, RemoteTrans);
                // A group id of 0 means the group rows could not be inserted, and it gives 8010.
                if (Ret != 0)
                {
                    if (RunLoan_Master.Count >0)
                        p_Glb.StandingOrder.Run_Loans_StandingOrder(RunLoan_Master);

                    if (RunList_SWith.Count > 0)
                        p_Glb.StandingOrder.Internal_Run_St_Order_ByTrans(RunList_SWith,false,0);
                }
                else
                    p_Glb.Vars.p_ErrorNumber = 8010;
            }

            if (Ret > 0)
            {
                // Every credited account gets its deferred charges retried. Each retry clears and
                // may set p_ErrorNumber, so Ret is the measure of success.
                for (int i = 1; i <= p_Glb.Vars.Transaction_AccountArray.Length - 1; i++)
                {
                    long aid = p_Glb.Vars.Transaction_AccountArray[i].AccId;
                    double amo = p_Glb.Vars.Transaction_AccountArray[i].Amount;
                    if (amo > 0)
                        Internal_Check_System_Charge_Res(aid);

                }
            }
            p_Glb.Vars.Transaction_AccountArray = new clsStructer.Transaction_Account[1];
            p_Glb.Vars.p_Transaction_AccountArray_Sum = 0;
            return Ret;
        }
        /// <summary>
        /// Deletes every live leg of group Kaid_Id in id order, clearing the error before each leg
        /// and stopping at the first failure. Once all legs succeed, the group's TG_TrId values are
        /// set to 0 so the group no longer lists any legs. Finding no legs, or a leg that
        /// TransDelete_Based cannot find, gives 9211. Returns true when no error remains.
        /// </summary>
        public bool Internal_Kaid_Delete(Int64 Kaid_Id, bool ignoreBalance = false, bool IgnoreInternalAcc = false , bool Without_Effict=false)
        {

            string SQL = "SELECT TR_Id FROM ECS_Transaction_Group INNER JOIN ECS_Transaction ON TG_TrId = TR_Id WHERE(TG_Id ={0}) AND (TG_TrId<>0) AND(TR_DF < 100)ORDER BY TR_Id";

            DataTable rs = p_Glb.DB.FillDataTable(string.Format(SQL, Kaid_Id));
            if (rs.Rows.Count > 0)
            {
                for (int i = 0; i <= rs.Rows.Count - 1; i++)
                {
                    p_Glb.Error_Clear();
                    Int64 TrId = modFunc.FixLong(rs.Rows[i]["TR_Id"]);
                    TransDelete_Based(TrId, ignoreBalance, IgnoreInternalAcc, Without_Effict);
                    if (p_Glb.Vars.p_ErrorNumber > 0)
                    {

                        break;
                    }
                }
                if (p_Glb.Vars.p_ErrorNumber == 0 & ! Without_Effict)
                    p_Glb.DB.ExecuteNonQuery(string.Format("UPDATE ECS_Transaction_Group SET TG_TrId = 0 WHERE TG_Id = {0}", Kaid_Id));
            }
            else
                p_Glb.Vars.p_ErrorNumber = 9211;


            if (p_Glb.Vars.p_ErrorNumber == 9200)
                p_Glb.Vars.p_ErrorNumber = 9211;

            return p_Glb.Vars.p_ErrorNumber == 0;
 
        }
        /// <summary>
        /// Writes one ECS_Transaction_Group row per posting id under a new group id, max(TG_Id) +
        /// 1, storing the matching reference and branch with each. Returns the group id, or 0 if an
        /// insert threw, in which case the loop stops.
        /// </summary>
        private Int64 GroupTransactions(string TrId_Str, string RefId_Str = "", string BranchId_Str ="",long RemoteTrans=0)
        {
            Int64 RetVal = 0;
            // A trailing comma leaves an empty last id, and only ids that come out nonzero are
            // inserted. Padding the other lists with as many commas as there are ids makes every
            // index exist: "101,102," has three ids, and "A,B," plus ",,," splits into six
            // references.
            string[] TrId = TrId_Str.Trim().Split(',');
            string ColAdd = new string(',', TrId.Length);
            string[] RefId = (RefId_Str.Trim() + ColAdd).Split(',');
            string[] BranchId = (BranchId_Str.Trim() + ColAdd).Split(',');
            DataTable rs = p_Glb.DB.FillDataTable("select max(TG_Id) as MaxId from ECS_Transaction_Group");
            if (rs.Rows.Count > 0)
                RetVal = modFunc.FixLong(rs.Rows[0][0])+1;
            for (int i = 0; i <= TrId.Length - 1; i++)
            {
                // TG_TrIdx receives the same value as TG_TrId ({1} appears twice), and
                // TG_Rmt_Tr_Id receives RemoteTrans.
                string SQL = "INSERT INTO ECS_Transaction_Group(TG_Id,TG_TrId,TG_RefNum,TG_BranchId,TG_Rmt_Tr_Id,TG_TrIdx)VALUES({0},{1},N'{2}',{3},{4},{1})";
                try
                {
                    long j = modFunc.FixLong(TrId[i]);
                    string r = RefId[i].Trim().Replace("'", "''");
                    int k =modFunc.FixInt( BranchId[i]);
                    
                    if (j != 0)
                        p_Glb.DB.ExecuteNonQuery(string.Format(SQL, RetVal, j, r, k,RemoteTrans));
                }
                catch (Exception)
                {
                    RetVal = 0;
                    break;
                }
            }
            return RetVal;
        }
        /// <summary>
        /// Rebuilds an account's master totals from its non-deleted rows in ECS_Transaction.
        /// Positive amounts sum into Ma_CBalance and negative ones into Ma_DBalance, so rows of
        /// 500, 300 and -200 give 800 and -200.
        /// </summary>
        public void Internal_ConfirmBalance(object AccId)
        {
            Int64 CrAmn = 0, DbAmn = 0;
            Int64 AccIdVal = modFunc.FixLong(AccId);
            string SQL = "SELECT  sum(CASE  WHEN TR_Amount>0 THEN TR_Amount ELSE 0 END) As Cr,Sum(CASE  WHEN TR_Amount<0 THEN TR_Amount ELSE 0 END) As Dd FROM ECS_Transaction WHERE TR_AccId={0} AND TR_DF<100;";
            DataTable RS = p_Glb.DB.FillDataTable(string.Format(SQL, AccIdVal));
            if (RS.Rows.Count > 0)
            {
                CrAmn = modFunc.FixLong(RS.Rows[0][0]);
                DbAmn = modFunc.FixLong(RS.Rows[0][1]);
            }
            SQL = "UPDATE ECS_Master SET Ma_CBalance={1},Ma_DBalance={2} WHERE Ma_AccId={0}";
            p_Glb.DB.ExecuteNonQuery(string.Format(SQL, AccIdVal, CrAmn, DbAmn));
        }
        /// <summary>
        /// Posts a charge of Amount from AccId to ChargAccId with code Tr on both legs, groups the
        /// two legs and returns the group id, or 0. With Is_External, the posting runs inside its
        /// own database transaction, committed when both legs posted and rolled back otherwise.
        /// When the result is 0 and EnableChangeToRes is set, the amount is reserved on AccId
        /// (reason -1) and Res returns the reserve id. The charge account, code and function are
        /// kept in ECS_Res_System so Internal_Check_System_Charge_Res can retry the charge.
        /// </summary>
        public Int64 Internal_AddSystemCharge(long AccId, long ChargAccId, Int64 Amount, int Tr, ref long Res, string Desc = "", int Func = 1600, bool EnableChangeToRes = true, bool Is_External = false)
        {
            Res = 0;
            Int64 RetVal = 0;
            if (Is_External)
                p_Glb.DB.Sql_BeginTrans(false);
            long Tr1 = 0;
            long Tr2 = 0;
            // An exception leaves Tr1 at 0 and is handled as a failed charge.
            try
            {
                // This passes IgnoreReserve true, so it does not re-enter
                // Internal_Check_System_Charge_Res. It also makes the balance check ignore
                // reserved funds.
                Tr1 = Internal_TransByCode_Add(ChargAccId, AccId, Tr, Amount, ref Tr2, Tr, Desc, null, 0, 0, default(DateTime), 0, false, true, Func, 0, true);
            }
            catch { }
            if (Tr1 > 0 & Tr2 > 0)
            {
                RetVal = GroupTransactions(Tr1.ToString().Trim() + "," + Tr2.ToString().Trim());
                // Setting Tr_LinkTrans to -1 on both legs makes the pair group members, so pair
                // deletion does not follow a link from one leg to the other.
                string SQL = "UPDATE ECS_Transaction_Today SET Tr_LinkTrans = -1 WHERE(TR_Id = {0})";
                p_Glb.DB.ExecuteNonQuery(string.Format(SQL, Tr1));
                p_Glb.DB.ExecuteNonQuery(string.Format(SQL, Tr2));
            }
            if (Is_External)
            {
                if (Tr1 > 0 & Tr2 > 0)
                    p_Glb.DB.Sql_Commit(false);
                else
                    p_Glb.DB.Sql_RollBack(false);
            }
            if (RetVal == 0 & EnableChangeToRes)
            {
                Res = p_Glb.Resierve.InternalReserveAdd(AccId, Amount, -1, Desc); // -1 نوع تجميد للرسوم
                string SQL = string.Format("INSERT INTO ECS_Res_System(RS_ResId,AcCharg_Id,Tr,Func)VALUES({0},{1},{2},{3});", Res, ChargAccId, Tr, Func);
                p_Glb.DB.ExecuteNonQuery(SQL);
            }
            return RetVal;
        }
        /// <summary>
        /// Retries each deferred charge (reserve type -1) on the account. A reserve is released
        /// only when its charge posts; EnableChangeToRes is false, so a failed retry adds no new
        /// reserve.
        /// </summary>
        public void Internal_Check_System_Charge_Res(long AccId)
        {
            string SQL = string.Format("SELECT RB_Id,RB_Amount,RB_Desc,RB_Date,AcCharg_Id,Tr,Func FROM ECS_Res_Balance LEFT OUTER JOIN ECS_Res_System ON RB_Id=RS_ResId WHERE(RB_ResReas=-1)AND(RB_AccId={0});", AccId);

            DataTable Rs = p_Glb.DB.FillDataTable(SQL);

            if (Rs.Rows.Count > 0)
            {
                for (int i = 0; i < Rs.Rows.Count; i++)
                {
                    long Id = modFunc.FixLong(Rs.Rows[i]["RB_Id"]);
                    long Amount = modFunc.FixLong(Rs.Rows[i]["RB_Amount"]);
                    string Description = modFunc.FixNull(Rs.Rows[i]["RB_Desc"]);
                    string RDate = modFunc.FixDate(Rs.Rows[i]["RB_Date"], default(DateTime)).ToString("yyyy/MM/dd");
                    Int64 ChargAccId = modFunc.FixLong(Rs.Rows[i]["AcCharg_Id"]);
                    int Func = modFunc.FixInt(Rs.Rows[i]["Func"]);
                    int Tr = modFunc.FixInt(Rs.Rows[i]["Tr"]);
                    long ChgRTR = 0;
                    // Only rows whose AcCharg_Id comes out positive are retried.
                    if (ChargAccId > 0)
                    {
                        try
                        {
                            long TX = 0;
                            // The retry's description is the reserve's own text followed by the
                            // reserve date as yyyy/MM/dd.
                            string Desc_T = Description + " مؤجلة تاريخ " + RDate;
                            // Is_External false runs the retry without its own database
                            // transaction. Rows are handled one at a time, so earlier successful
                            // charges reduce the balance available to later ones, and an exception
                            // skips only that row.
                            ChgRTR = Internal_AddSystemCharge(AccId, ChargAccId, Amount, Tr, ref TX, Desc_T, Func,false,false);
                            if (ChgRTR > 0)
                                p_Glb.Resierve.InternalReserveDelete(AccId, Id);
                        }
                        catch { }
                    }
                }
            }
        }


        /// <summary>
        /// Builds a per-account balance list for date Dat from the branch's yearly Jet .mdb file in
        /// p_Fina_Path, named "F", then the three-digit branch, then the four-digit year (branch 7
        /// gives F007 followed by the year). Each account's chart balance is added to its
        /// general-file balance up to Dat's month and day. Accounts whose total is nonzero are
        /// returned with name, side and the day's state. If the file or the workgroup file
        /// mdb_ccTrusts is missing, error 130 is raised.
        /// </summary>
        internal DataTable internal_Fina_GetGeneralLeadger(DateTime Dat)
        {
            DataTable Ret = new DataTable();
            //take the balance for every acc from fin
            string dbName = "F" + modFunc.Format("000", p_Glb.Vars.p_Branch_Id) + Dat.ToString("yyyy");
            string FilePath = p_Glb.Vars.p_Fina_Path + dbName + "\\" + dbName + ".mdb" ;
            bool FileExists = System.IO.File.Exists(FilePath);
            bool TrustsExists = System.IO.File.Exists(p_Glb.Vars.mdb_ccTrusts);
            if (FileExists & TrustsExists)
            {
                DataColumn DC;
                DC = new DataColumn();
                DC.DataType = typeof(string);
                DC.ColumnName = "AcNum";
                Ret.Columns.Add(DC);

                DC = new DataColumn();
                DC.DataType = typeof(string);
                DC.ColumnName = "AcName";
                Ret.Columns.Add(DC);

                DC = new DataColumn();
                DC.DataType = typeof(double);
                DC.ColumnName = "Balance";
                Ret.Columns.Add(DC);

                DC = new DataColumn();
                DC.DataType = typeof(int);
                DC.ColumnName = "Side";
                Ret.Columns.Add(DC);

                DC = new DataColumn();
                DC.DataType = typeof(string);
                DC.ColumnName = "State";
                Ret.Columns.Add(DC);

                DataRow r;
                string State = "";
                // Opens the file through the Jet OLE DB provider, with mdb_ccTrusts as its
                // workgroup system database.
                string ConnStr = "Provider=Microsoft.Jet.OLEDB.4.0;" + ";Data Source= " + FilePath +
                    ";Jet OLEDB:System database=" + p_Glb.Vars.mdb_ccTrusts + ";User Id=<jet-user>;Password=<jet-password>";
                System.Data.OleDb.OleDbConnection objCon = new System.Data.OleDb.OleDbConnection();
                objCon.ConnectionString = ConnStr;
                System.Data.OleDb.OleDbCommand objCommand = new System.Data.OleDb.OleDbCommand();
                System.Data.OleDb.OleDbDataReader objRs;
                DataTable RS1 = new DataTable();
                DataTable RS2 = new DataTable();
                try
                {
                    objCon.Open();
                    //check if it's a closed day
                    objCommand.CommandText = "SELECT the_day from ISIT where the_day=#" + Dat.ToString("yyyy/MM/dd") +"#";
                    objCommand.Connection = objCon;                
                    objRs = objCommand.ExecuteReader();
                    if (objRs.HasRows)
                      State= "C";
                    else
                        State = "O";
                    objRs.Close();
                    
                    //get the balance for every acc
                    string dum = "'000'";
                    // dum chooses the ACCHART row (musad) that supplies each account's name: '000'
                    // normally, '00' when p_Bank_Id is 16. The side always comes from musad '000'.
                    if (p_Glb.Vars.p_Bank_Id==16)
                        dum = "'00'";

                    // For each ustaz, the balance is the sum of debit minus credit over all rows
                    // with that key.
                    string sqlcond2 = string.Format("SELECT main.ustaz AS accNum, (SELECT ACCHART.NAMEx  FROM ACCHART  WHERE (((ACCHART.ustaz)= main.ustaz ) AND ((ACCHART.musad)={0}));) AS accName, Sum([debit]-[credit]) AS accBalance, (SELECT ACCHART.side  FROM ACCHART  WHERE (((ACCHART.ustaz)= main.ustaz ) AND ((ACCHART.musad)='000'));) AS acSide FROM acchart AS main GROUP BY main.ustaz ORDER BY main.ustaz;", dum);
 
                    objCommand.CommandText = sqlcond2;
                    objCommand.Connection = objCon;
                    objRs = objCommand.ExecuteReader();
                    RS1.Load(objRs);
                    objRs.Close();
                    //get the general data
                    string sqlcond3 = Dat.ToString("MMdd");
                    // General rows are keyed by the first three characters of account. They are
                    // kept when the first four characters of Virtual_ledger are not above Dat's
                    // month and day written as MMdd.
                    objCommand.CommandText = "SELECT Left([account],3) AS genAccNum, Sum(iif(isnull([debit]),0,[debit])-iif(isnull([credit]),0,[credit])) AS gbalance from [general account file] WHERE (((Left([Virtual_ledger],4))<=" + sqlcond3 + ")) GROUP BY Left([account],3)";
                    objCommand.Connection = objCon;
                    objRs = objCommand.ExecuteReader();
                    RS2.Load(objRs);

                    // Each chart account is matched to the general row with the same trimmed key,
                    // and the first match is added. An account with no general row keeps its chart
                    // balance.
                    for (int i = 0; i <= RS1.Rows.Count - 1; i++)
                    {
                        string accn = RS1.Rows[i]["accNum"].ToString().Trim();
                        double bal = 0 , bal2 =0 ;
                        if (RS1.Rows[i]["accBalance"] != DBNull.Value)
                            bal = modFunc. FixDouble(RS1.Rows[i]["accBalance"]);
                        for (int j = 0; j <= RS2.Rows.Count - 1; j++)
                        {
                            if (RS2.Rows[j]["genAccNum"].ToString().Trim() == accn)
                            {
                                bal2 = modFunc .FixDouble (RS2.Rows[j]["gbalance"]);
                                break;
                            }
                        }

                        bal = bal + bal2;
                        // Zero totals are dropped. The total is first formatted to three decimals
                        // and written back into RS1, then copied into the double-typed Balance
                        // column.
                        if (bal != 0)
                        {
                            RS1.Rows[i]["accBalance"] = modFunc.Format("0.000",bal);
                            r = Ret.NewRow();
                            r["AcNum"] = RS1.Rows[i][0].ToString().Trim();
                            r["AcName"] = RS1.Rows[i][1].ToString().Trim();
                            r["Balance"] = RS1.Rows[i][2];
                            r["Side"] = RS1.Rows[i][3];
                            r["State"] = State;
                            Ret.Rows.Add(r);
                        }
                    }
                }
                catch (Exception)
                {
                    // A failure leaves Ret with the rows added so far and sets only p_Error_Desc,
                    // not p_ErrorNumber.
                    p_Glb.Vars.p_Error_Desc = p_Glb.Obrilio.Get_Error_Desc(8200);
                }

                // This cleanup runs after success and after a handled failure alike.
                objCommand.Dispose();
                RS1.Dispose();
                RS2.Dispose();
                objCon.Close();
                objCon.Dispose();
            }
            else
            {
                // On this path Ret is returned without any columns.
                p_Glb.Vars.p_ErrorNumber = 130;
                p_Glb.Obrilio.RaiseInternalError(p_Glb.Obrilio.Get_Error_Desc(p_Glb.Vars.p_ErrorNumber, 0));
            }
            return Ret;
        }
    }
}
