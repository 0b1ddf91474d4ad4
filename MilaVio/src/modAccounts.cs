using System;
using System.Data;
using System.Data.SqlClient;
namespace MilaVio
{
    //معلومات حسابات العملاء
    internal class modAccounts
    {
        private clsGlobal p_Glb;
        public modAccounts(clsGlobal glb)
        {
            p_Glb = glb;
        }
        /// <summary>
        /// احضار حالة الحساب
        /// </summary>
        /// <param name="AccId">رقم الحساب</param>
        /// <returns>حالة الحساب</returns>
        public long int_Get_Acc_State(long AccId)
        {
            string SQL = "SELECT Ma_AcState FROM DORDANOR_Master WHERE Ma_AccId={0}";
            DataTable tDt = new DataTable();
            long x = 0;
            try
            {
                tDt = p_Glb.DB.FillDataTable(string.Format(SQL, AccId));
                x = modFunc.FixLong(tDt.Rows[0]["Ma_AcState"]);
            }
            catch (Exception) { }
            return x;
        }//int_Get_Acc_State

        /// <summary>
        /// احضار رقم الحساب
        /// </summary>
        /// <param name="AcNum">الرقم المرجعي</param>
        /// <param name="CCy">العملة</param>
        /// <returns>رقم الحساب المصرفي</returns>
        public long int_Get_Acc_Id(string AcNum, int CCy = 0)
        {
            long x = 0;
            if (CCy == 0) CCy = p_Glb.Vars.p_DefCurrency;
            string cSQL = "select Ma_AccId from DORDANOR_Master where Ma_AcNum='{0}' and Ma_CCy={1}";
            try
            {
                // Single quotes are doubled so AcNum stays inside the SQL literal; a null AcNum
                // searches for an empty number.
                DataTable tDt = p_Glb.DB.FillDataTable(string.Format(cSQL, (AcNum ?? "").Replace("'", "''"), CCy));
                if (tDt.Rows.Count > 0)
                    x = modFunc.FixLong(tDt.Rows[0]["Ma_AccId"]);
                tDt.Dispose();
            }
            catch (Exception) { }
            return x;
        }//int_Get_Acc_Id

        /// <summary>
        /// ايجاد رقم الحساب شامل الارقام المضافة لجعله عشر اصفار
        /// </summary>
        /// <param name="AccId">رقم الحساب</param>
        /// <returns>رقم الحساب</returns>
        public string int_Get_Acc_Num(long AccId)
        {
            string AcNum = "";
            return int_Get_Acc_Num(AccId, ref AcNum);
        }
        /// <summary>
        /// ايجاد رقم الحساب شامل الارقام المضافة لجعله عشر اصفار
        /// </summary>
        /// <param name="AccId">رقم الحساب</param>
        /// <param name="Name">اسم العميل في الحساب</param>
        /// <returns>رقم الحساب</returns>
        public string int_Get_Acc_Num(long AccId, ref string Name)
        {
            string x = "";
            // Name is cleared first so a missing account never leaves the caller's old value.
            Name = "";
            string SQL = string.Format("SELECT Ma_AcNum,Ma_Name FROM DORDANOR_Master WHERE(Ma_AccId={0})", AccId);
            try
            {
                DataTable Dt = p_Glb.DB.FillDataTable(SQL);
                if (Dt.Rows.Count > 0)
                {
                    x = modFunc.FixNull(Dt.Rows[0]["Ma_AcNum"].ToString());
                    Name = modFunc.FixNull(Dt.Rows[0]["Ma_Name"]).ToString();
                }
                Dt.Dispose();
            }
            catch (Exception) { }
            return x;
        }//int_Get_Acc_Num

        /// <summary>
        /// ايجاد معلومات العملة
        /// </summary>
        /// <param name="AccId">رقم الحساب</param>
        /// <param name="CCY_Id">رقم العملة</param>
        /// <param name="CCY_Name">اسم العملة</param>
        /// <param name="CCY_Format">صيغة العملة</param>
        /// <param name="CCY_Power">قوة العملة مثال 100 100</param>
        /// <param name="CCY_symbol">رمز العملة</param>
        public void int_fill_Acc_CCY_Details(long AccId, ref int CCY_Id, ref string CCY_Name, ref string CCY_Format, ref long CCY_Power, ref string CCY_symbol)
        {
            string SQL = string.Format("SELECT CCY_Id,CCY_Desc,CCY_Symbol,CCY_Zero FROM DORDANOR_Master INNER JOIN DORDANOR_Currency ON Ma_Ccy = CCY_Id WHERE(Ma_AccId={0})", AccId);
            try
            {
                DataTable Dt = p_Glb.DB.FillDataTable(SQL);
                if (Dt.Rows.Count > 0)
                {
                    CCY_Id = modFunc.FixInt(Dt.Rows[0]["CCY_Id"]);
                    CCY_Name = modFunc.FixNull(Dt.Rows[0]["CCY_Desc"]);
                    CCY_symbol = modFunc.FixNull(Dt.Rows[0]["CCY_Symbol"]);
                    int Zero = modFunc.FixInt(Dt.Rows[0]["CCY_Zero"]);
                    // Power is 10 raised to the currency's decimal places, for example 3 places
                    // gives 1000.
                    CCY_Power = int.Parse(Math.Pow(10, Zero).ToString());
                    // Appends the zeros of Power to the base format: 1000 adds "000", and 1 adds
                    // nothing.
                    CCY_Format = p_Glb.Vars.CY_FORMAT + CCY_Power.ToString().Substring(1);
                    Dt.Dispose();
                }

            }
            catch (Exception)
            {
            }
        }

    }//modAccounts

}
