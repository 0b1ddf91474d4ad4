/*
 * Looks up account data through the shared clsGlobal instance. It maps account numbers to internal
 * ids and back, and returns currency and type details, names, notes, signatures, balances, state,
 * a statement table and an IBAN string. Most methods log their call through Add_Sys_Log, many
 * check a permission code through p_Glb.Obrilio, then query ECS_* tables with
 * p_Glb.DB.FillDataTable and report failures through RaiseInternalError. Get_History is the
 * longest path: it picks the live or history database, starts with an opening-balance row, merges
 * the transactions, then computes the running balance, splits debits from credits and renames the
 * columns. The only state is p_Glb and Zajel, both set in the constructor.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace MilaVio
{
    public class clsAccount
    {
        /// <summary>
        /// Shared context set once in the constructor; every method reaches the database,
        /// permissions, variables and logging through it.
        /// </summary>
        clsGlobal p_Glb;
        /// <summary>
        /// New in 4.121 - رصد
        /// </summary>
        public clsAccount_Zajel Zajel;
        /// <summary>
        /// New in 4.061
        /// </summary>
        /// <param name="glb">العنصر الأساسي للمكتبة</param>
        public clsAccount(clsGlobal glb)
        {
            p_Glb = glb;
            // Zajel is built on the same p_Glb, so both objects work against one context.
            Zajel = new clsAccount_Zajel(p_Glb);
        }
        /// <summary>
        /// ارجاع رقم الحساب بالنسبة للنظام
        /// </summary>
        /// <param name="AcNum">رقم الحساب</param>
        /// <param name="CCy">رمز العملة</param>
        /// <returns>رقم الحساب بالنسبة للنظام</returns>
        public long  Get_Acc_Id(string AcNum,int CCy=0)
        {
            p_Glb.Add_Sys_Log("Get_Acc_Id",AcNum ,CCy);
            // The lookup is delegated to p_Glb.Accounts with the optional currency code, which
            // defaults to 0.
            return p_Glb.Accounts.int_Get_Acc_Id(AcNum,CCy);
        }
        /// <summary>
        /// User in 4.121
        /// </summary>
        public string Get_Acc_Num(long AccId, ref string Name)
        {
            // Name is filled by reference alongside the returned number; unlike Get_Acc_Id, this
            // overload writes no system log entry.
            return p_Glb.Accounts.int_Get_Acc_Num(AccId, ref Name);
        }
        /// <summary>
        /// ارجاع الرقم الحقيقي للحساب
        /// </summary>
        /// <param name="AccId">رقم الحساب بالنسبة للنظام</param>
        /// <returns>الرقم الحقيقي للحساب</returns>
        public string Get_Acc_Num(long AccId)
        {
            return p_Glb.Accounts.int_Get_Acc_Num(AccId);
        }
        /// <summary>
        /// ارجاع معلومات عن العملة المستخدمة للحساب
        /// </summary>
        /// <param name="AccId">رقم الحساب بالنسبة للنظام</param>
        public clsStructer.CCY Get_CCY_Details(long AccId)
        {
            p_Glb.Add_Sys_Log("Get_CCY_Details",AccId );
            // Every field of the struct is assigned before the fields are passed by ref, as C#
            // requires; these defaults are what the caller gets for any field the fill leaves
            // untouched.
            clsStructer.CCY CCy ;
            CCy.Id = 0;
            CCy.Name = "";
            CCy.Format = "";
            CCy.Power = 0;
            CCy.symbol = "";

            p_Glb.Accounts.int_fill_Acc_CCY_Details(AccId, ref CCy.Id, ref CCy.Name, ref CCy.Format, ref CCy.Power, ref CCy.symbol);
            return CCy ;
        }

        /// <summary>
        /// ارجاع معلومات نوع الحساب والعميل
        /// </summary>
        /// <param name="AccId">رقم الحساب بالنسبة للنظام</param>
        public clsStructer.AcTypeInfo Get_Ac_TypeInfo(long AccId)
        {
            p_Glb.Add_Sys_Log("Get_Ac_TypeInfo", AccId);
            // All fields start at zero, so an account with no master row comes back as all zeros
            // and no error is raised.
            clsStructer.AcTypeInfo _AcTypeInfo ;
            _AcTypeInfo.AccType = 0;
            _AcTypeInfo.CustType = 0;
            _AcTypeInfo.CustClass = 0;

            _AcTypeInfo.Sc06 = 0;
            _AcTypeInfo.Sc16 = 0;
            

            // Only the first returned row is read.
            DataTable dt = p_Glb.DB.FillDataTable(string.Format("SELECT Ma_AccType,Ma_CustType,Ma_CustClass,Ma_Sc06,Ma_Sc16 FROM ECS_Master WHERE(Ma_AccId = {0})", AccId));
            if (dt.Rows.Count > 0)
            {
                // A NULL column leaves the matching field at zero.
                if (dt.Rows[0]["Ma_AccType"] != DBNull.Value) _AcTypeInfo.AccType = modFunc.FixInt(dt.Rows[0]["Ma_AccType"]);
                if (dt.Rows[0]["Ma_CustType"] != DBNull.Value) _AcTypeInfo.CustType = modFunc.FixInt(dt.Rows[0]["Ma_CustType"]);

                if (dt.Rows[0]["Ma_CustClass"] != DBNull.Value) _AcTypeInfo.CustClass = modFunc.FixInt(dt.Rows[0]["Ma_CustClass"]);
                if (dt.Rows[0]["Ma_Sc06"] != DBNull.Value) _AcTypeInfo.Sc06 = modFunc.FixInt(dt.Rows[0]["Ma_Sc06"]);
                if (dt.Rows[0]["Ma_Sc16"] != DBNull.Value) _AcTypeInfo.Sc16 = modFunc.FixInt(dt.Rows[0]["Ma_Sc16"]);
            }
            return _AcTypeInfo;
        }

        /// <summary>
        /// ارجاع جدول حركات الحساب
        /// </summary>
        /// <param name="AccId">رقم الحساب بالنسبة للنظام</param>
        /// <param name="StartDate">تاريخ بداية الحركات - فارغ يعني البداية</param>
        /// <param name="EndDate">تاريخ النهاية</param>
        /// <param name="English">تريد النتائج باللغة الانكليزية ؟</param>
        /// <param name="MaxRows">تريد ارجاع العدد الأقصى من الحركات</param>
        /// <param name="Ignore_Format">تريد تجاهل تقسيم المبالغ</param>
        /// <param name="Ignore_MergeDescription">تريد تجاهل دمج الحقلين في حقل واحد للبيان ؟</param>
        /// <param name="includeFunc">تريد اضافة الدالة</param>
        /// <returns>جدول حركات الحساب</returns>
        public DataTable Get_History(long AccId,DateTime StartDate  , DateTime EndDate =new DateTime(),bool English =false,int MaxRows =0,bool Ignore_Format=false ,bool Ignore_MergeDescription=false, bool includeFunc = false)
        {
            p_Glb.Add_Sys_Log("Get_History", AccId,  StartDate, EndDate,English ,MaxRows,Ignore_Format, Ignore_MergeDescription, includeFunc);

            string err = "";
            long Dev = 0;
            string format ="";
            string Name ="";
            int CCY=0;
            // A default DateTime means no start date was given, and the statement then starts at
            // the business date.
            if (StartDate  == new DateTime()) StartDate = p_Glb.Vars.p_Business_Date;

          
        
            // Base column list. Merge matches columns by name, so the ten named columns of the
            // opening-balance row come first and TR_Datex, the three unaliased rtrim columns, F1,
            // F2 and F3 follow. The later indexes 10 to 13 depend on this order.
            string str = "SELECT TR_Id ,TR_Date As TR_Datex ,TR_Code,rtrim(Tc_Ar_Desc ),rtrim(TD_Desc),TD_Chq,rtrim(Tc_Lt_Desc),TR_Amount,0.0 As D,0.0 As B,'' as F1,'' As F2,'' as F3";
            // Func is added last, so it stays the final column after the column removals below.
            if(includeFunc ==true) str +=",Tr_Func as Func";

            DataTable dt = new DataTable();
            string pre = "Hs1";
            // err collects the refusal reason. A later check overwrites an earlier message, so
            // only the last failing check is reported.
            if (p_Glb.Obrilio.Check_Permission(pre) == false) err = p_Glb.Obrilio.Get_Error_Desc(9000);
            if (p_Glb.Vars.p_CheckPass == false)
            {
                // When p_CheckPass is false, an account whose hidden level is above zero is
                // refused.
                if (p_Glb.Obrilio.Acc_Hidden_Level(AccId) > 0) err = p_Glb.Obrilio.Get_Error_Desc(9111);
            }

            if (err == "")
            {
                // Fills the currency id, format and Dev. Dev is used later as the divisor when
                // amounts and balances are formatted.
                p_Glb.Accounts.int_fill_Acc_CCY_Details(AccId, ref CCY, ref Name, ref format, ref Dev, ref Name);
                if (AccId == 0) err = p_Glb.Obrilio.Get_Error_Desc(9040);
            }

            if (err == "")
            {
                string His_Main = "";
                string His_Details = "";
                int fdate, bdate;

                // With a row limit and a history database, this finds the date of the oldest among
                // the newest MaxRows+1 transactions across the live and history tables. For
                // MaxRows 10, it takes the 11 highest ids and their minimum date.
                if (MaxRows > 0 & p_Glb.Vars.p_Database_HS != "")
                {
                    string sql1 = string.Format("SELECT MIN(Expr1)AS Cnt,MIN(dt)AS Dat FROM(SELECT TOP({0})TR_Id AS Expr1,TR_Date AS dt FROM(SELECT TR_Id,TR_Date FROM ECS_Transaction WHERE(TR_AccId = {1})AND(TR_DF < 100)UNION  SELECT TR_Id,TR_Date FROM {2}.dbo.ECS_Transaction_History AS ECS_Transaction_1 WHERE(TR_AccId = {1})AND(TR_DF < 100))AS Tr0 ORDER BY Expr1 DESC)AS Tr1", MaxRows + 1, AccId, p_Glb.Vars.p_Database_HS);
                    try
                    {
                        DataTable dt1 = p_Glb.DB.FillDataTable(sql1);
                        string txt1 = modFunc.FixNull(dt1.Rows[0][1]);
                        // StartDate only ever moves later here. If the query fails, the catch
                        // leaves StartDate unchanged.
                        if (modFunc.IsDate(txt1)) if (StartDate < modFunc.FixDate(txt1, new DateTime())) StartDate = modFunc.FixDate(txt1, new DateTime());
                    }
                    catch (Exception) { }
                }
                // History tables are used only when the start falls in an earlier calendar year
                // than the business date.
                fdate = StartDate.Year;
                bdate = p_Glb.Vars.p_Business_Date.Year;

                if (p_Glb.Vars.p_Database_HS != "" & fdate < bdate)
                {
                    His_Main = "ECS_Transaction_History";
                    His_Details = "ECS_Transaction_Details_Hist";
                    string sql1 = string.Format("SELECT MIN(TR_Date)AS dat FROM {0}.dbo.{1} WHERE(TR_AccId = {2})", p_Glb.Vars.p_Database_HS, His_Main, AccId);
                    try
                    {
                        DataTable dt1 = p_Glb.DB.FillDataTable(sql1);
                        string txt1 = modFunc.FixNull(dt1.Rows[0][0]);
                        // Raises the start to the account's first history transaction, so it is
                        // never earlier than that.
                        if (modFunc.IsDate(txt1)) if (StartDate < modFunc.FixDate(txt1, new DateTime())) StartDate = modFunc.FixDate(txt1, new DateTime());
                    }
                    catch (Exception) { }
                }


                string sdate = StartDate.ToString("yyyy/MM/dd");
                if (p_Glb.Vars.p_Database_HS != "" & fdate < bdate)
                {
                    // Opening row: TR_Id 0, code 44, the label 'Balance', and an amount equal to
                    // the sum of all history amounts before the start date. It is merged first so
                    // that its column order leads the table.
                    string sql0 = string.Format("SELECT cast(0 as bigint) AS TR_Id,'' AS TR_Date,cast(44 as smallint) AS TR_Code, 'Balance'  AS Tc_Ar_Desc, 'Balance' AS TD_Desc, '' AS TD_Chq, 'Balance' AS Tc_Lt_Desc, SUM(TR_Amount) AS TR_Amount, 0.0 AS D, 0.0 AS B FROM {2}.dbo.{3} WHERE(TR_AccId = {0})AND(TR_DF < 100)AND(TR_Date < CONVERT(DATETIME,'{1} 00:00:00',102))", AccId, sdate, p_Glb.Vars.p_Database_HS, His_Main);
                    try
                    {
                        dt.Merge(p_Glb.DB.FillDataTable(sql0));
                    }
                    catch (Exception) { }
                    
                    // History transactions from the start date onward. The live-table rows are
                    // merged after them.
                    string q= str + string.Format(" FROM {2}.dbo.{3} LEFT OUTER JOIN ECS_Transaction_Code ON TR_Code = Tc_Id LEFT OUTER JOIN {2}.dbo.{4} ON TR_Id = TD_Id WHERE(TR_AccId = {0})AND(TR_DF < 100)AND (TR_Date >= CONVERT(DATETIME,'{1} 00:00:00',102))order by Tr_Date,Tr_id", AccId, sdate, p_Glb.Vars.p_Database_HS, His_Main, His_Details);
                    try
                    {
                        dt.Merge(p_Glb.DB.FillDataTable(q));
                    }
                    catch (Exception) { }
                    
                }
                else
                {
                    // Without history tables, the opening balance is summed from the live table
                    // instead.
                    string sql0 = string.Format("SELECT cast(0 as bigint) AS TR_Id,'' AS TR_Date,cast(44 as smallint) AS TR_Code, 'Balance' AS Tc_Ar_Desc, 'Balance' AS TD_Desc, '' AS TD_Chq, 'Balance' AS Tc_Lt_Desc, SUM(TR_Amount) AS TR_Amount, 0.0 AS D, 0.0 AS B FROM ECS_Transaction WHERE(TR_AccId = {0})AND(TR_DF < 100)AND(TR_Date < CONVERT(DATETIME,'{1} 00:00:00',102))", AccId, sdate);
                    try
                    {
                        dt.Merge(p_Glb.DB.FillDataTable(sql0));
                    }
                    catch (Exception) { }
                }
                // Live transactions from the start date, in date then id order. Rows with code 44
                // are left out here.
                string sql = str + string.Format(" FROM ECS_Transaction LEFT OUTER JOIN ECS_Transaction_Code ON TR_Code = Tc_Id LEFT OUTER JOIN ECS_Transaction_Details ON TR_Id = TD_Id WHERE(TR_AccId = {0})AND(TR_DF < 100)AND(TR_Code <> 44)AND(TR_Date >= CONVERT(DATETIME,'{1} 00:00:00',102))order by Tr_Date,Tr_id", AccId, sdate);
                try
                {
                    dt.Merge(p_Glb.DB.FillDataTable(sql));
                    // SUM over no rows gives NULL, so an opening row with a NULL amount is dropped
                    // and the statement starts with its first transaction.
                    if (dt.Rows[0][7] == DBNull.Value) dt.Rows.RemoveAt(0);

                    if (MaxRows > 0)
                    {
                        // Row 0 is taken as the opening row. cnt counts the extra oldest rows
                        // beyond MaxRows that get folded into it.
                        int cnt = dt.Rows.Count - MaxRows - 1;
                        if (cnt > 0)
                        {
                            double i = 0;
                            // Sums the amounts of rows 0 to cnt into row 0. For example, with 15
                            // rows and MaxRows 10, cnt is 4: rows 0 to 4 are summed into row 0,
                            // rows 1 to 4 are removed, and 11 rows remain.
                            for (int x = 0; x <= cnt; x++)
                            {
                                if (dt.Rows[x][7] != DBNull.Value) i += modFunc.FixInt(dt.Rows[x][7]);
                                dt.Rows[0][7] = i;
                            }
                            // Removing index 1 repeatedly works because each removal shifts the
                            // next surplus row into index 1.
                            for (int x = 1; x <= cnt; x++) dt.Rows.RemoveAt(1);
                        }
                    }
                }
                catch (Exception) { p_Glb.Obrilio.RaiseInternalError(8200); }


                // Bal is the running balance in stored units. It accumulates in row order, so the
                // date then id ordering above decides each row's balance.
                double Bal = 0;
                for (int i = 0; i <= dt.Rows.Count - 1; i++)
                {
                    // The transaction date comes from TR_Datex at index 10 and is written into
                    // index 1 as yyyy/MM/dd. The opening row has no TR_Datex, so its date stays
                    // empty.
                    string date = modFunc.FixNull(dt.Rows[i][10]);
                    if (modFunc.IsDate(date)) dt.Rows[i][1] = modFunc.FixDate(date, new DateTime()).ToString("yyyy/MM/dd");
                    double d;
                    if (English == false)
                    {
                        dt.Rows[i][3] = dt.Rows[i][11];
                        // In Arabic, the statement is "code description.detail" when the detail
                        // text is shorter than 7 characters and merging is allowed; otherwise it
                        // is the detail alone.
                        if(dt.Rows[i][12].ToString().Length < 7 & Ignore_MergeDescription == false) dt.Rows[i][4] = dt.Rows[i][3]?.ToString() + "." + dt.Rows[i][12]?.ToString();
                        else dt.Rows[i][4] = dt.Rows[i][12];
                        if (dt.Rows[i][5] != DBNull.Value) dt.Rows[i][4] = dt.Rows[i][4]?.ToString() + "- صك " + modFunc.FixNull(dt.Rows[i][5]);
                    }
                    else {
                        // In English, both the description and the statement take the Latin code
                        // description.
                        dt.Rows[i][3] = dt.Rows[i][13];
                        dt.Rows[i][4] = dt.Rows[i][13];
                        if (dt.Rows[i][5] != DBNull.Value) dt.Rows[i][4] = dt.Rows[i][4]?.ToString() + "- chq " + modFunc.FixNull(dt.Rows[i][5]);
                    }

                    d = modFunc.FixDouble(dt.Rows[i][7]);
                    Bal += d;

                    // For example, with Dev 1000 and amounts 5000 then -2000, F3 reads 5.000 and
                    // then 3.000.
                    dt.Rows[i]["F3"] = String.Format("{0:##,#.000}", Bal / Dev);
                    dt.Rows[i][9] = Bal;

                    // A positive amount is a credit: its text goes to F2 and its value to D. A
                    // zero or negative amount is a debit: its negated value goes to TR_Amount and
                    // its text to F1.
                    if (d > 0)
                    {
                        dt.Rows[i]["F1"] = "";
                        dt.Rows[i]["F2"] = modFunc.Format(format, d, Dev);
                        dt.Rows[i][7] = 0;
                        dt.Rows[i][8] = d;

                    }
                    else
                    {
                        dt.Rows[i]["F1"] = modFunc.Format(format, d * -1, Dev);
                        dt.Rows[i]["F2"] = "";
                        dt.Rows[i][7] = d * -1;
                        dt.Rows[i][8] = 0;
                    }
                }


                try
                {
                    // Drops TD_Chq and Tc_Lt_Desc, then TR_Datex and the three rtrim columns. That
                    // leaves TR_Amount, D and B at indexes 5 to 7 and F1, F2, F3 at 8 to 10.
                    for (int i = 1; i <= 2; i++) dt.Columns.RemoveAt(5);
                    for (int i = 1; i <= 4; i++) dt.Columns.RemoveAt(8);
                    // Ignore_Format keeps the numeric debit, credit and balance columns. Otherwise
                    // their formatted texts F1, F2 and F3 move into indexes 5 to 7.
                    if (Ignore_Format)
                    {
                        for (int i = 1; i <= 3; i++) dt.Columns.RemoveAt(8);
                    }
                    else
                    {
                        for (int i = 1; i <= 3; i++) dt.Columns.RemoveAt(5);
                    }
                }
                catch (Exception) { }

                if (English == false)
                {
                    dt.Columns[0].ColumnName = "ر.م";
                    dt.Columns[1].ColumnName = "تاريخ";
                    dt.Columns[2].ColumnName = "رمز";
                    dt.Columns[3].ColumnName = "إشاري";
                    dt.Columns[4].ColumnName = "بيان";
                    dt.Columns[5].ColumnName = "مدين";
                    dt.Columns[6].ColumnName = "دائن";
                    dt.Columns[7].ColumnName = "رصيد";

                    if (dt.Rows.Count > 0)
                        if (modFunc.FixInt(dt.Rows[0][2]) == 44) dt.Rows[0][3] = "رصيد سابق";


                }
                else
                {
                    dt.Columns[0].ColumnName = "Tr No.";
                    dt.Columns[1].ColumnName = "Date";
                    dt.Columns[2].ColumnName = "Code";
                    dt.Columns[3].ColumnName = "Description";
                    dt.Columns[4].ColumnName = "Statement";
                    dt.Columns[5].ColumnName = "Debit";
                    dt.Columns[6].ColumnName = "Credit";
                    dt.Columns[7].ColumnName = "Balance";
                    if (dt.Rows.Count > 0)
                        if (modFunc.FixInt(dt.Rows[0][2]) == 44) dt.Rows[0][3] = "Balance";
                }
                // Copies the description into the statement column of the first row, whether or
                // not that row is the opening row.
                if (dt.Rows.Count > 0) dt.Rows[0][4] = dt.Rows[0][3];

            }
            else if (err != "") p_Glb.Obrilio.RaiseInternalError(err);
            // When a check fails, the table returned is the empty one created above.
            return dt;
        }
        /// <summary>
        /// ارجاع جدول بملحوظات عميل
        /// </summary>
        /// <param name="Accid">رقم الحساب بالنسبة للنظام</param>
        /// <returns>جدول الملاحظات - IDS</returns>
        public DataTable Get_Nots(long Accid)
        {
            p_Glb.Add_Sys_Log("Get_Nots", Accid);
            // Arabic headings are defined up front, so a refused call still returns a table with
            // the expected columns.
            DataTable dt = new DataTable();
            dt.Columns.Add("Id");
            dt.Columns.Add("تاريخ البداية");
            dt.Columns.Add("تاريخ النهاية");
            dt.Columns.Add("الملاحظة");
            dt.Columns.Add("تعرض مع كل حركة");
            dt.Columns.Add("يمكن تجاهلها");

            
            string err = "";
            string pre = "AC6";
            if (p_Glb.Obrilio.Check_Permission(pre) == false) err = p_Glb.Obrilio.Get_Error_Desc(9000);
            // A zero account id replaces any permission message as the error.
            if (Accid == 0) err = p_Glb.Obrilio.Get_Error_Desc(9040);
            if (err == "")
            {
                try
                {

                    // The query result replaces the placeholder table, and its columns are then
                    // renamed by position.
                    dt = p_Glb.DB.FillDataTable(string.Format("SELECT CN_Id,CN_SDate,CN_EDate,CN_Notes,CN_Show,CN_Ignore FROM ECS_Customer_Notes WHERE(CN_AccId = {0})ORDER BY CN_Id", Accid));
                    dt.Columns[0].ColumnName = "Id";
                    dt.Columns[1].ColumnName = "تاريخ البداية";
                    dt.Columns[2].ColumnName = "تاريخ النهاية";
                    dt.Columns[3].ColumnName = "الملاحظة";
                    dt.Columns[4].ColumnName = "تعرض مع كل حركة";
                    dt.Columns[5].ColumnName = "يمكن تجاهلها";
                    
                }
                catch (Exception ex)
                {
                    // A query or rename failure is reported with the exception message as the
                    // error.
                    err = ex.Message.ToString();
                }
            }
            if (err != "") p_Glb.Obrilio.RaiseInternalError(err);
            return dt;
        }
        /// <summary>
        /// ارجاع أسماء الحساب
        /// </summary>
        /// <param name="AccId">رقم الحساب بالنسبة للنظام</param>
        /// <returns>الاسم العربي - الانكليزي - الاسم المختصر</returns>
        public clsStructer.Names Get_Names(long AccId)
        {
            p_Glb.Add_Sys_Log("Get_Names", AccId);
            string err = "";
            string pre = "AC6";
            if (p_Glb.Obrilio.Check_Permission(pre) == false) err = p_Glb.Obrilio.Get_Error_Desc(9000);
            if (AccId == 0 ) err = p_Glb.Obrilio.Get_Error_Desc(9040);

            clsStructer.Names Name;
            Name.Latin_Name = "";
            Name.Name = "";
            Name.Nickname = "";
            // The RIGHT OUTER JOIN keeps the master row even when no names row exists; the missing
            // Latin and nick names then pass through FixNull.
            string sql = string.Format("SELECT Ma_Name,MN_LatinName,MN_NiceName,Ma_Sc14 FROM ECS_Master_Names RIGHT OUTER JOIN ECS_Master ON MN_Acc_Id = Ma_AccId WHERE(Ma_AccId={0})", AccId);
            try
            {
                DataTable dt = p_Glb.DB.FillDataTable(sql);
                if (dt.Rows.Count > 0)
                {
                    Name.Name = modFunc.FixNull(dt.Rows[0]["Ma_Name"]);
                    Name.Latin_Name = modFunc.FixNull(dt.Rows[0]["MN_LatinName"]);
                    Name.Nickname = modFunc.FixNull(dt.Rows[0]["MN_NiceName"]);
                    int sc = modFunc.FixInt(dt.Rows[0]["Ma_Sc14"]);
                    // When flag Sc14 is 1 and a nickname exists, the nickname replaces the main
                    // and the Latin name.
                    if (sc == 1 & Name.Nickname != "")
                    {
                        Name.Name = Name.Nickname;
                        Name.Latin_Name = Name.Nickname;
                    }

                }
                else err = p_Glb.Obrilio.Get_Error_Desc(9040);
            }
            catch (Exception) { err = p_Glb.Obrilio.Get_Error_Desc(8200); }
            if (err != "") p_Glb.Obrilio.RaiseInternalError(err);
            return Name;
        }
        /// <summary>
        /// Reads one 1-based flag from the MA_SC39 digit string. For a stored "0100", Pos 2 is true
        /// and every other position is false.
        /// </summary>
        public bool Get_Account_Attrib(long AccId, int Pos)
        {
            p_Glb.Add_Sys_Log("Get_Account_Attrib", AccId, Pos);
            // Twenty zeros are appended after the stored value, so a missing, short or unreadable
            // value reads as '0' in every position.
            string txt = "00000000000000000000";
            try
            {
                DataTable dt = p_Glb.DB.FillDataTable("SELECT MA_SC39 FROM ECS_Master_SC WHERE MS_AccId=" + AccId.ToString());
                if (dt.Rows.Count > 0) txt = modFunc.FixNull(dt.Rows[0][0]) + txt;
            }
            catch (Exception) { }
            // Keeps the first 20 characters. Pos must be 1 to 20, and only the character '1' gives
            // true.
            txt = txt.Substring(0, 20);
            return Convert.ToInt16(txt.Substring(Pos - 1, 1)) == 1;
        }
        /// <summary>
        /// ارجاع رقم ملف التوقيعات الموقعة على حساب معين
        /// </summary>
        /// <param name="AccId">رقم الحساب بالنسبة للنظام</param>
        /// <returns>رقم ملف التوقيع</returns>
        public long Get_Signature_Id(long AccId)
        {
            p_Glb.Add_Sys_Log("Get_Signature_Id", AccId);
            // The signature tables live in the database named by p_Database_Sign. Only active
            // signatures are matched, and the first one is used.
            string sql = string.Format("SELECT SG_Id FROM {0}.dbo.ECS_Signature WHERE(SG_AccId = {1})AND(SG_Active = 1)", p_Glb.Vars.p_Database_Sign, AccId);
            DataTable dt;

            long id = 0;
            try
            {
                dt = p_Glb.DB.FillDataTable(sql);
                if (dt.Rows.Count> 0 ) id = modFunc.FixLong(dt.Rows[0]["SG_Id"]);
                dt.Dispose();
            }
            catch (Exception) { }
            // Returns 0 when no active signature exists or the query fails.
            return id;
        }
        /// <summary>
        /// حفظ التوقيع في ملف
        /// </summary>
        /// <param name="AccId">رقم الحساب بالنسبة للنظام</param>
        /// <param name="File">مسار الملف</param>
        public void Get_Signature(long AccId ,string File)
        {
            p_Glb.Add_Sys_Log("Get_Signature", AccId, File);
            string sql = string.Format("SELECT SG_Image1 FROM {0}.dbo.ECS_Signature WHERE(SG_Active = 1)AND SG_AccId={1}", p_Glb.Vars.p_Database_Sign, AccId);
            string err="";
            string pre ="SG1";
            if (p_Glb.Obrilio.Check_Permission(pre)== false ) err = p_Glb.Obrilio.Get_Error_Desc(9000);
            if (AccId == 0) err = p_Glb.Obrilio.Get_Error_Desc(9040);

            // internal_GetFile writes the active SG_Image1 value to the given path. This happens
            // only when both checks pass.
            if (err =="") p_Glb.Obrilio.internal_GetFile(sql,File);
            if (err != "") p_Glb.Obrilio.RaiseInternalError(err);
        }

        public int Get_Nots_Count(long AccId)
        {
            p_Glb.Add_Sys_Log("Get_Nots_Count", AccId);
            string sql = string.Format("SELECT COUNT(*)AS cnt FROM ECS_Customer_Notes WHERE CN_AccId={0}", AccId);
            DataTable dt ;
            int cnt=0;
            try
            {
                dt = p_Glb.DB.FillDataTable(sql);
                cnt = modFunc.FixInt(dt.Rows[0][0]);
                dt.Dispose();
            }
            catch (Exception) { }
            // Returns 0 when the count query fails.
            return cnt;
        }
        /// <summary>
        /// ارجاع رصيد الحساب المتاح
        /// </summary>
        /// <param name="AccId">رقم الحساب بالنسبة للنظام</param>
        /// <param name="TrId">رقم الحركة التي لها ارتباط بالحساب المطلوب</param>
        /// <param name="IgnoreZero">يمكن تجاهل أرقام الرصيد المتاح للحساب قبل الصفر</param>
        /// <returns>الرصيد المتاح للحساب</returns>
        public long Get_Act_Balance(long AccId, long TrId =0, bool IgnoreZero =false)
        {
            p_Glb.Add_Sys_Log("Get_Act_Balance", AccId, TrId, IgnoreZero);

            long bal = 0;
            string err="";
            string pre ="Hs2";
            // Needs permission Hs2. Unlike Get_BalanceDetailed, it applies no hidden-level check.
            if (p_Glb.Obrilio.Check_Permission(pre)== false ) err = p_Glb.Obrilio.Get_Error_Desc(9000);
            if (err !="")p_Glb.Obrilio.RaiseInternalError(err);
            else bal = p_Glb.Transaction.Get_Actual_Balance(AccId, IgnoreZero, false, TrId);
            // Stays 0 when permission is refused.
            return bal ;

        }
        /// <summary>
        /// ارجاع الرصيد المتاح-الفعلي-الاحتياطي للحساب
        /// </summary>
        /// <param name="AccId">رقم الحساب بالنسبة للنظام</param>
        /// <param name="TrId">رقم الحركة التي لها ارتباط بالحساب المطلوب</param>
        public clsStructer.Balances Get_BalanceDetailed(long AccId, long TrId =0)
        {
            p_Glb.Add_Sys_Log("Get_BalanceDetailed", AccId, TrId);
            string err="";
            clsStructer.Balances bal ;
            bal.Balance = 0;
            bal.Faci = 0;
            bal.Resirve =0;
            string pre ="Hs2";
            if (p_Glb.Obrilio.Check_Permission(pre)== false ) err = p_Glb.Obrilio.Get_Error_Desc(9000);
            // Hidden accounts are refused unless p_CheckPass is set, the same rule Get_History
            // applies.
            if (p_Glb.Vars.p_CheckPass == false)
            {
                if (p_Glb.Obrilio.Acc_Hidden_Level(AccId) > 0) err = p_Glb.Obrilio.Get_Error_Desc(9111);
            }

            if (err!="" )p_Glb.Obrilio.RaiseInternalError(err);
            else p_Glb.Transaction.Internal_GetBalanceDetailed(AccId, ref bal.Balance, ref bal.Faci, ref bal.Resirve, TrId);
            return bal ;

        }
        /// <summary>
        /// ارجاع وضعية الحساب الحالية
        /// </summary>
        public int Get_State(long AccId)
        {
            p_Glb.Add_Sys_Log("Get_State", AccId);
            // Stays -1 when the account has no master row or the query fails.
            int state = -1;
            try
            {
                DataTable dt =p_Glb.DB.FillDataTable("SELECT Ma_AcState FROM ECS_Master WHERE Ma_AccId=" + AccId.ToString());
                if (dt.Rows.Count > 0)  state = modFunc.FixInt(dt.Rows[0][0]);
            }
            catch (Exception) { }
            return state;
        }

        public string Get_IBAN(long AccId)
        {
            // Alias for IBAN; its log entry is written under the name Get_IBAN.
            return IBAN(AccId);
        }
        /// <summary>
        /// ارجاع رقم الحساب الدولي
        /// </summary>
        /// <param name="AccId">رقم الحساب بالنسبة للنظام</param>
        /// <returns>رقم الحساب الدولي</returns>
        public string IBAN(long AccId)
        {
            p_Glb.Add_Sys_Log("Get_IBAN", AccId);
            string R = "";
            string sql = "SELECT Ma_AcNum FROM ECS_Master WHERE Ma_AccId={0}";
            DataTable dt = p_Glb.DB.FillDataTable (string.Format(sql, AccId));
            if (dt.Rows.Count > 0)
            {
                // Bank and branch come from system values. A value of zero falls back to the ids
                // in p_Glb.Vars.
                int BankId = modFunc.FixInt(p_Glb.Obrilio.Internal_GetSystemValue("Sys_MICR_Bank"));
                int BranchId = modFunc.FixInt(p_Glb.Obrilio.Internal_GetSystemValue("Sys_MICR_Branch"));
                if (BankId == 0) BankId = p_Glb.Vars.p_Bank_Id;
                if (BranchId == 0) BranchId = p_Glb.Vars.p_Branch_Id;

                string Acc = modFunc.FixNull(dt.Rows[0][0]);
                string SwiftCode = "213400";
                // The account number is left-padded and cut to its last 15 characters.
                string accNo1 = "000000000000000000" + Acc.Trim();
                accNo1 = accNo1.Substring(accNo1.Length - 15);

                string bnk1 = "000" + BankId.ToString().Trim();
                string branch1 = "000" + BranchId.ToString().Trim();
                // Three-digit bank plus three-digit branch. For example, bank 5 and branch 12 give
                // 005012.
                string BBAN1 = bnk1.Substring(bnk1.Length - 3) + branch1.Substring(branch1.Length - 3);

                // The digits to check are the 6-character bank/branch part, the 15-character
                // account and the fixed string, followed by ten spaces of padding.
                string accNo2 = BBAN1 + accNo1 + SwiftCode + "          ";
                string TS1;
                TS1 = accNo2.Substring(0, 9);
                string sTS2 = TS1;
                string temp = "";
                double Check = 0;
                string CheckDigit = "";
                // loop at 10 times

                for (int j = 0; j < 10; j++)
                {
                    try
                    {
                        // Piecewise mod 97: each pass prepends the two-digit remainder to the next
                        // seven characters. The unsigned parse accepts the trailing spaces. Once a
                        // slice would run past the end, Substring throws, the catch skips the
                        // step, and the remainder stays as it is.
                        Check = Convert.ToUInt64(temp + TS1) % 97;
                        string h = "00" + Check.ToString().Trim();
                        temp = h.Substring(h.Length - 2);
                        TS1 = accNo2.Substring(sTS2.Length, 7);
                        sTS2 += TS1;

                    }
                    catch (Exception) { }
                    // The check digits are 98 minus the remainder, padded to two digits; a
                    // remainder of 1 gives 97. R is rebuilt on every pass, and the value from the
                    // last pass is kept.
                    Check = (98 - Convert.ToUInt64(temp));

                    CheckDigit = "00" + Check.ToString().Trim();
                    CheckDigit = CheckDigit.Substring(CheckDigit.Length - 2);
                    R = "LY" + CheckDigit + BBAN1 + accNo1;

                }
            }

            return R;
        }
    }
};
