/*
 * Reads and updates per-account fields in ECS_Master_SC that hold a short-lived SMS code, a web
 * code, an Id, a password and an attribute string, and builds transaction listings for those
 * accounts. Every public method first logs its call through p_Glb.Add_Sys_Log, then builds SQL
 * text by string formatting and runs it through p_Glb.DB. The SMS and web code methods share one
 * timestamp column, so issuing either code restarts the age of both. Get_Transacion_for_SMS also
 * uses p_Glb.Transaction for balance parts, and GetLast_Trans uses p_Glb.Vars.p_Dbases_Array for
 * the list of databases to search.
 */
using System;
using System.Collections.Generic;
using System.Data;



namespace MilaVio
{
    public class clsAccount_Zajel
    {
        /// <summary>
        /// Shared global context that supplies the database access, the system log, the transaction
        /// helper and the database list used below; set once by the constructor.
        /// </summary>
        private clsGlobal p_Glb;
        public clsAccount_Zajel(clsGlobal glb)
        {
            p_Glb = glb;
        }

        /// <summary>
        /// Doubles each single quote so text can sit inside an N'...' literal in the SQL built
        /// here; null passes through as null.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        // ---------------------------------------------------------------------
        // SMS Code
        public string Get_Random_SMS_Code(Int64 Acc_Id, bool Create_New = false, int Code_Length = 4)
        {
            // Returns the stored code while it is young enough, otherwise stores and returns a new
            // one; returns an empty string when the account has no row or the update fails.
            p_Glb.Add_Sys_Log("Get_Random_SMS_Code", Acc_Id, Create_New, Code_Length);
            DateTime DS = new DateTime();
            DateTime DN = DateTime.Now;
            string str_Code = "";
            string SQ = "Select MA_Zajel_Code_Time,GETDATE() as CDate,MA_Zajel_Code " +
                        "FROM ECS_Master_SC WHERE MS_AccId=" + Acc_Id;
            DataTable DT = p_Glb.DB.FillDataTable(SQ);
            if (DT.Rows.Count > 0)
            {
                if (DT.Rows[0]["MA_Zajel_Code_Time"] != DBNull.Value) DS = modFunc.FixDate(DT.Rows[0]["MA_Zajel_Code_Time"]);
                str_Code = modFunc.FixNull(DT.Rows[0]["MA_Zajel_Code"]);
                // Age is measured against the database clock (GETDATE), the same clock whose value
                // is stored below; DateTime.Now is only a fallback when CDate is null.
                if (DT.Rows[0]["CDate"] != DBNull.Value) DN = modFunc.FixDate(DT.Rows[0]["CDate"]);
                // Ticks are 100 ns, so 600000000 ticks is one minute, and the long division
                // truncates to whole minutes: 7 min 30 s gives 4500000000 / 600000000 = 7, while 5
                // min 59 s gives 5. A null stored time leaves DS at DateTime's default value,
                // which gives a very large age.
                double vTick = (DN.Ticks - DS.Ticks) / 600000000;
                // A new code is made when forced, when none is stored, or when more than 5 whole
                // minutes have passed, so a stored code is reused until its age reaches 6 whole
                // minutes.
                if (Create_New || str_Code== "" || vTick>5)
                { //New Code Required!
                    str_Code = modFunc.Get_RandomNum(Code_Length);
                    // Stores the code together with DN, formatted as yyyy-MM-dd HH:mm:ss, as the
                    // new issue time.
                    string SQ2 = "UPDATE ECS_Master_SC SET MA_Zajel_Code = N'{1}',MA_Zajel_Code_Time = CONVERT(DATETIME,'{2}',102) WHERE MS_AccId={0}";
                    try
                    {
                        // A false result and an exception both clear the code, so a code that was
                        // not stored is not returned.
                        if (!p_Glb.DB.ExecuteNonQuery(String.Format(SQ2, Acc_Id,str_Code,DN.ToString("yyyy-MM-dd HH:mm:ss")))) str_Code = "";
                    }
                    catch (Exception)
                    {
                        str_Code = "";
                    }
                    
                }
            }
            return str_Code;
        }
        // WEB Code
        public string Get_Random_Web_Code(Int64 Acc_Id, bool Create_New = false, int Code_Length = 6)
        {
            // Same flow as Get_Random_SMS_Code but for the MA_Zajel_web_id column, with a default
            // length of 6. It reads and rewrites the same MA_Zajel_Code_Time, so issuing a web
            // code also resets the age of a stored SMS code, and the reverse.
            p_Glb.Add_Sys_Log("Get_Random_Web_Code", Acc_Id, Create_New, Code_Length);
            DateTime DS = new DateTime();
            DateTime DN = DateTime.Now;
            string str_Code = "";
            string SQ = "Select MA_Zajel_Code_Time,GETDATE() as CDate,MA_Zajel_web_id " +
                        "FROM ECS_Master_SC WHERE MS_AccId=" + Acc_Id;
            DataTable DT = p_Glb.DB.FillDataTable(SQ);
            if (DT.Rows.Count > 0)
            {
                if (DT.Rows[0]["MA_Zajel_Code_Time"] != DBNull.Value) DS = modFunc.FixDate(DT.Rows[0]["MA_Zajel_Code_Time"]);
                str_Code = modFunc.FixNull(DT.Rows[0]["MA_Zajel_web_id"]);
                if (DT.Rows[0]["CDate"] != DBNull.Value) DN = modFunc.FixDate(DT.Rows[0]["CDate"]);
                double vTick = (DN.Ticks - DS.Ticks) / 600000000;
                if (Create_New || str_Code == "" || vTick > 5)
                { //New Code Required!
                    str_Code = modFunc.Get_RandomNum(Code_Length);
                    string SQ2 = "UPDATE ECS_Master_SC SET MA_Zajel_web_id = N'{1}',MA_Zajel_Code_Time = CONVERT(DATETIME,'{2}',102) WHERE MS_AccId={0}";
                    try
                    {
                        if (!p_Glb.DB.ExecuteNonQuery(String.Format(SQ2, Acc_Id, str_Code, DN.ToString("yyyy-MM-dd HH:mm:ss")))) str_Code = "";
                    }
                    catch (Exception)
                    {
                        str_Code = "";
                    }

                }
            }
            return str_Code;
        }

        public DataTable Get_Acc_From_Mobile(string tel, string ZajelId)
        {
            p_Glb.Add_Sys_Log("Get_Acc_From_Mobile", tel,ZajelId);
            // Prepare First Mobile No to Search
            tel = "000000000000" + tel;
            // Left-pads with zeros, keeps the last 8 characters and prefixes 9: "0912345678"
            // becomes "912345678" and "123" becomes "900000123".
            tel = "9" + tel.Substring(tel.Length - 8, 8);
            //
            DataTable DT;
            // Matches accounts whose mobile contains that 9-character text anywhere and whose
            // MA_Zajel_Id equals ZajelId exactly; several rows can come back.
            string SQ = String.Format("SELECT Ma_AccId,Ma_AcNum,Ma_Ccy,MA_Zajel_Pass,MA_Zajel_Attrib,MA_Zajel_web_id,Ma_Name FROM ECS_Master_SC "+
                                            "INNER JOIN ECS_Master ON MS_AccId = Ma_AccId WHERE(Ma_Mobile like N'%{0}%')AND(MA_Zajel_Id = N'{1}')",SqlText(tel),SqlText(ZajelId));

            DT = p_Glb.DB.FillDataTable(SQ);
            return DT;
        }
        public string Get_Attrib(Int64 Acc_Id, string New_Attrib="")
        {
            // With New_Attrib given, stores it normalised to 10 characters and returns it;
            // otherwise reads the stored value and returns it normalised the same way, or an empty
            // string if the account has no row.
            p_Glb.Add_Sys_Log("Get_Attrib", Acc_Id, New_Attrib);
            string str_Attrib = "";
            if (New_Attrib != "")
            {
                // Pads with '0' and cuts to 10 characters: "1" becomes "1000000000", and anything
                // longer than 10 characters loses its tail.
                New_Attrib = New_Attrib + "0000000000";
                New_Attrib = New_Attrib.Substring(0, 10);
                // This value is what is returned if the update reports failure; it is replaced by
                // New_Attrib only on success.
                str_Attrib = modFunc.Get_RandomNum(8);
                string SQ2 = "UPDATE ECS_Master_SC SET MA_Zajel_Attrib = N'{1}' WHERE MS_AccId={0}";
                if (p_Glb.DB.ExecuteNonQuery(String.Format(SQ2, Acc_Id, SqlText(New_Attrib)))) str_Attrib = New_Attrib;
            }
            else
            {
                string SQ = "Select MA_Zajel_Attrib FROM ECS_Master_SC WHERE MS_AccId=" + Acc_Id;
                DataTable Table = p_Glb.DB.FillDataTable(SQ);
                if (Table.Rows.Count > 0)
                {
                    str_Attrib = modFunc.FixNull(Table.Rows[0]["MA_Zajel_Attrib"]) + "0000000000";
                    str_Attrib = str_Attrib.Substring(0, 10);
                }

            }

            return str_Attrib;
        }
        public void Set_Attrib(Int64 Acc_Id, string New_Attrib)
        {
            // Same normalisation and update as the write path of Get_Attrib, without a result; an
            // empty New_Attrib does nothing.
            p_Glb.Add_Sys_Log("Set_Attrib", Acc_Id, New_Attrib);
            if (New_Attrib != "")
            {
                New_Attrib = New_Attrib + "0000000000";
                New_Attrib = New_Attrib.Substring(0, 10);
                string SQ2 = "UPDATE ECS_Master_SC SET MA_Zajel_Attrib = N'{1}' WHERE MS_AccId={0}";
                p_Glb.DB.ExecuteNonQuery(String.Format(SQ2, Acc_Id, SqlText(New_Attrib)));
            }
        }
        public string Get_Id(Int64 Acc_Id, bool Create_New = false)
        {
            // Returns the stored Id, creating one with Get_RandomNum(4) when forced or when none
            // is stored. A missing account row also counts as none, and the UPDATE's result then
            // decides between the new Id and an empty string.
            p_Glb.Add_Sys_Log("Get_Id", Acc_Id, Create_New);
            string str_Id = "";
            string SQ;
            SQ = "Select MA_Zajel_Id FROM ECS_Master_SC WHERE MS_AccId=" + Acc_Id;
            DataTable Table = p_Glb.DB.FillDataTable(SQ);
            if (Table.Rows.Count > 0) str_Id = modFunc.FixNull(Table.Rows[0]["MA_Zajel_Id"]);
            if (Create_New || String.IsNullOrEmpty(str_Id))
            {
                str_Id = modFunc.Get_RandomNum(4);
                string SQ2 = "UPDATE ECS_Master_SC SET MA_Zajel_Id = N'{1}' WHERE MS_AccId={0}";
                SQ2 = String.Format(SQ2, Acc_Id, str_Id);
                if (!p_Glb.DB.ExecuteNonQuery(SQ2)) str_Id = "";
            }
            return str_Id;
        }

        public string Get_Password(Int64 Acc_Id)
        {
            // Returns the stored password, first storing a Get_RandomNum(6) value if the column is
            // empty or null; an empty result means that write failed.
            p_Glb.Add_Sys_Log("Get_Password", Acc_Id);
            string str_Pass = "";
            string SQ;
            SQ = "Select MA_Zajel_Pass FROM ECS_Master_SC WHERE MS_AccId=" + Acc_Id;
            DataTable Table = p_Glb.DB.FillDataTable(SQ);
            if (Table.Rows.Count > 0) str_Pass = modFunc.FixNull(Table.Rows[0]["MA_Zajel_Pass"]);
            if (str_Pass == "")
            {
                str_Pass = modFunc.Get_RandomNum(6);
                if (!p_Glb.DB.ExecuteNonQuery("UPDATE ECS_Master_SC SET MA_Zajel_Pass = N'" + str_Pass + "' WHERE MS_AccId=" + Acc_Id)) str_Pass = "";
            }
            return str_Pass;
        }
        public string Set_Password(Int64 Acc_Id, string PWD="")
        {
            // The password itself is masked in the log. An empty PWD is replaced by a generated
            // value, and the stored value is returned, or an empty string if the update fails.
            p_Glb.Add_Sys_Log("Set_Password", Acc_Id,"***");
            if (PWD == "") PWD = modFunc.Get_RandomNum(6);
            if (!p_Glb.DB.ExecuteNonQuery("UPDATE ECS_Master_SC SET MA_Zajel_Pass = N'" + SqlText(PWD) + "' WHERE MS_AccId=" + Acc_Id)) PWD = "";
            return PWD;
        }
        public DataTable Get_Transacion_for_SMS(Int64 Last_Tr = 0, Int64 Acc_Id=0 )
        {
            // Lists today's transactions after Last_Tr, optionally for one account, for accounts
            // whose attribute starts with 1, each with a running balance derived backwards from
            // the account total plus the account's restricted and facility amounts.
            p_Glb.Add_Sys_Log("Get_Transacion_for_SMS", Last_Tr,Acc_Id);
            string adt = "";
            if (Acc_Id != 0) adt = String.Format(" AND(ECS_Transaction_Today.TR_AccId = {0}) ", Acc_Id);
            // Balance starts as the account's sum of TR_Amount over ECS_Transaction rows with
            // TR_DF < 100; flg, Res and Faci are placeholder columns filled in by the loop below.
            string SQ = "SELECT ECS_Transaction_Today.TR_Id,ECS_Transaction_Today.TR_Date as Date,ECS_Transaction_Today.TR_AccId as AccId,ECS_Transaction_Today.TR_Code as Code,Tr_Func Func,ECS_Transaction_Today.TR_Amount as Amount,Balance.BL as Balance,0 as flg,0.0 as Res,0.0 as Faci " +
                                " FROM ECS_Transaction_Today " +
                                " INNER JOIN ECS_Master_SC ON ECS_Transaction_Today.TR_AccId = ECS_Master_SC.MS_AccId " +
                                " INNER JOIN (SELECT TR_AccId,SUM(TR_Amount)AS BL FROM ECS_Transaction WHERE(TR_DF < 100)GROUP BY TR_AccId)AS Balance ON ECS_Master_SC.MS_AccId " +
                                " = Balance.TR_AccId WHERE(ECS_Master_SC.MA_Zajel_Attrib LIKE N'1%')AND(ECS_Transaction_Today.TR_DF < 100)AND(ECS_Transaction_Today.TR_Id>{0})"+adt+" ORDER BY TR_Id";
            DataTable DT = p_Glb.DB.FillDataTable(String.Format(SQ, Last_Tr));
            // Walks from the newest row back; the first unflagged row met for an account triggers
            // one balance lookup and a pass over all of that account's rows, so each account is
            // processed once.
            for (int i=DT.Rows.Count-1;i>=0;i--)
            {
                int flg = modFunc.FixInt(DT.Rows[i]["flg"]);
                Int64 ACID = modFunc.FixLong(DT.Rows[i]["AccId"]);
                Int64 Balance1 = modFunc.FixLong(DT.Rows[i]["Balance"]);
                if (flg == 0)
                {
                    Int64 Credit = 0;
                    Int64 Facility = 0;
                    Int64 Restricted = 0;
                    p_Glb.Transaction.Internal_GetBalanceDetailed(ACID, ref Credit, ref Facility, ref Restricted);
                    Int64 AmountBefore = 0;
                    for(int j=i;j>=0;j--)
                    {
                        int flg2 = modFunc.FixInt(DT.Rows[j]["flg"]);
                        Int64 ACID2= modFunc.FixLong(DT.Rows[j]["AccId"]);
                        Int64 Amount = modFunc.FixLong(DT.Rows[j]["Amount"]);
                        if (flg2 == 0 && ACID == ACID2)
                        {
                            // Each row gets the previous row's balance minus the later row's
                            // amount: with a total of 1000 and amounts 100 then 200 by TR_Id, the
                            // 200 row shows 1000 and the 100 row shows 800.
                            Balance1 = Balance1- AmountBefore;
                            DT.Rows[j]["Balance"] = Balance1;
                            // Restricted and facility amounts are the account's current values,
                            // repeated on every row of that account.
                            DT.Rows[j]["Res"] = Restricted;
                            DT.Rows[j]["Faci"] = Facility;
                            DT.Rows[j]["flg"] = 1;
                            AmountBefore = Amount;
                        }
                    }
                }
            }
            try
            {
                // flg is internal only; an error on removal is ignored so the table is still
                // returned.
                DT.Columns.Remove("flg");
            }
            catch (Exception)
            {
            }
            return DT;
        }
        public string GetLast_Trans(Int64 AccId,int Flag=0,int Count=3,int Tr=0)
        {
            // Returns up to Count recent transactions for AccId as date^amount^sign^code^func
            // records joined by |, oldest first.
            p_Glb.Add_Sys_Log("GetLast_Trans",AccId,Flag,Count,Tr);
            // Count SHOULD BE <=50
            if (Count > 50) Count = 50;
            int Cnt =0;
            string Filter = "and TR_Amount<>0";
            // Flag 1 keeps credits, -1 keeps debits, and any other value keeps all non-zero
            // amounts; Tr > 0 narrows the list to that transaction code.
            if (Flag== 1) Filter= "and TR_Amount>0";
            if (Flag == -1) Filter = "and TR_Amount<0";
            if (Tr > 0) Filter = Filter + " and Tr_Code=" + Tr.ToString();
            string[,] TransRows = new string[50,6];
            int DecNum = 1;
            // p_Dbases_Array has two columns, so Length / 2 is its row count; rows are scanned
            // from the last down to 1, row 0 is skipped, and only rows marked DB are queried by
            // the name in column 0, stopping once Count rows are gathered.
            for (int i = p_Glb.Vars.p_Dbases_Array.Length / 2 - 1; i >= 1; i += -1)
            {
                if (p_Glb.Vars.p_Dbases_Array[i, 1] == "DB")
                {
                    string DBName = p_Glb.Vars.p_Dbases_Array[i, 0];
                    string SQ = String.Format("SELECT TOP({1})TR_Date,TR_Amount,CCY_Zero, ECS_Transaction.TR_Code, ECS_Transaction.Tr_Func " +
                                  "FROM {2}.dbo.ECS_Transaction,{2}.dbo.ECS_Currency  WHERE Tr_Code<>44 and Tr_Code<>404 {3} and TR_AccCcy = CCY_Id and  (TR_DF < 100)AND(TR_Accid={0}) ORDER BY TR_Date DESC,TR_Id DESC",AccId,Count,DBName, Filter);
                    DataTable Table = p_Glb.DB.FillDataTable(SQ);
                    for (int j = 0; j < Table.Rows.Count; j++)
                    {
                        if (modFunc.IsDate(Table.Rows[j][0]))
                        {
                            TransRows[Cnt, 0] = modFunc.FixDate(Table.Rows[j][0]).ToString("yyyy/MM/dd");
                        }
                        else TransRows[Cnt, 0] = "";
                        TransRows[Cnt, 1] = modFunc.FixNull(Table.Rows[j][1]);
                        TransRows[Cnt, 2] = modFunc.FixNull(Table.Rows[j][2]);
                        TransRows[Cnt, 3] = modFunc.FixNull(Table.Rows[j][3]);
                        TransRows[Cnt, 4] = modFunc.FixNull(Table.Rows[j][4]);
                        // CCY_Zero sets the decimal places; the last non-zero value seen applies
                        // to every row, and 1 is kept if none is non-zero.
                        if (modFunc.FixInt(TransRows[Cnt, 2]) != 0) DecNum = modFunc.FixInt(TransRows[Cnt, 2]);
                        Cnt += 1;
                        if (Cnt >= Count) break;
                    }
                    if (Cnt >= Count) break;
                }
            }
            // Amounts are stored as whole units scaled by 10^DecNum: with DecNum 2, -12345 prints
            // as 123.45 with sign -.
            double Deno = Math.Pow(10 , DecNum );
            string FMT = "###################0.";
            for (int j = 1; j <= DecNum; j++) FMT += "0";
            string Ret = "";
            int CC = 1;
            for (int i = 0; i < 50; i ++)
            {
                // Rows whose date was not a valid date are left out of the output.
                if (!String.IsNullOrEmpty(TransRows[i,0]))
                {
                    Int64 AC = modFunc.FixLong(TransRows[i, 1]);
                    string Sign = "+";
                    if (AC < 0) Sign = "-";
                    // Each record is put in front of the ones already built, so the newest row
                    // gathered ends up last; the trailing | is cut after the loop.
                    Ret = TransRows[i, 0] + "^" + modFunc.Format(FMT, modFunc.FixNull(Math.Abs(AC) / Deno), 1) + "^" + Sign + "^" + TransRows[i, 3] + "^" + TransRows[i,4] + "|" + Ret;
                    CC += 1;
                }
                if (CC > Count) break;
            }
            if (Ret != "") Ret = Ret.Substring(0, Ret.Length - 1);
            return Ret;
        }
        public bool UpdateData(Int64 Acc_Id,string Mobile,string Zajel_Id, string Zajel_Attrib, string Email, string Fax, string Telex)
        {
            // Overwrites mobile, email, fax and telex in ECS_Master and the Id and attribute in
            // ECS_Master_SC in one batch of two statements, returning false if the call reports
            // failure or throws. Unlike Get_Attrib, the attribute is stored as given, without
            // padding.
            p_Glb.Add_Sys_Log("clsZajel UpdateData", Acc_Id, Mobile, Zajel_Id, Zajel_Attrib, Email, Fax, Telex);

            bool r = true;
            string SQ = "UPDATE ECS_Master SET Ma_Mobile = N'{1}',Ma_Email = N'{4}',Ma_Fax = N'{5}',Ma_Telex = N'{6}' WHERE(Ma_AccId = {0});" +
                        " UPDATE ECS_Master_SC SET MA_Zajel_Id = N'{2}',MA_Zajel_Attrib = N'{3}' WHERE(MS_AccId = {0})";
            SQ = String.Format(SQ, Acc_Id, SqlText(Mobile), SqlText(Zajel_Id), SqlText(Zajel_Attrib), SqlText(Email), SqlText(Fax), SqlText(Telex));
            try {
                r = p_Glb.DB.ExecuteNonQuery(SQ);
            } catch (Exception) {
                r = false;
            }
            return r;
        }
    }
}
