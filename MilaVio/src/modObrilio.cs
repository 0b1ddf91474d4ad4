using MilaVio.Properties;
using System;
using System.Windows.Forms;
using System.Data;
using System.Data.SqlClient;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
namespace MilaVio
{
    class modObrilio
    {
        clsGlobal p_Glb;
        public modObrilio(clsGlobal glb)
        {
            this.p_Glb = glb;
        }

        public DateTime internal_GetServerDateTime()
        {
            DataTable dt;
            DateTime serverDate=new DateTime();

            dt = p_Glb.DB.FillDataTable("Select GetDate()");
            if (dt.Rows.Count>0)
                if (dt.Rows[0][0]!=DBNull.Value)
                    serverDate= modFunc.FixDate(dt.Rows[0][0]);

            return serverDate;
        }
        public string Internal_GetSystemValue(string key)
        {
            string ret="";
            string sql;
            sql = string.Format("Select SV_Value from ECS_System_Values Where SV_Name='{0}'",modFunc.FixNull(key).Replace("'", "''"));
            try
            {
                DataTable dt = p_Glb.DB.FillDataTable(sql);
                ret = modFunc.FixNull(dt.Rows[0]["SV_Value"]);
            }
            catch (Exception)
            {
            }
            return ret;
        }
        public string Internal_GetSystemValue_FromList(string key)
        {
            string ret = "";
            for (int i = 0; i < p_Glb.Vars.sysValueList.Length/2; i++)
            {
                if (p_Glb.Vars.sysValueList[i,0] == key.ToLower().Trim())
                {
                    ret = p_Glb.Vars.sysValueList[i, 1].Trim();
                    break;
                }
            }
            return ret;
        }
        public void Internal_FillSystemValue(params string[] key)
        {
            p_Glb.Vars.sysValueList = new string[key.Length + 2, 2];

            string w = "Where";
            string sql;
            for (int i = 0; i < key.Length; i++)
            {
                if(key[i].Trim()!="")
                    w = w + " SV_Name='" + key[i].Trim().Replace("'", "''") + "' or ";
            }
            w = w.Substring(0, w.Length - 3).Trim();

            sql = string.Format("Select SV_Name,SV_Value from ECS_System_Values {0}", w);

            try
            {
                DataTable dt = p_Glb.DB.FillDataTable(sql);
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    p_Glb.Vars.sysValueList[i,0] = modFunc.FixNull(dt.Rows[i]["SV_Name"]).Trim().ToLower() ;
                    p_Glb.Vars.sysValueList[i,1] = modFunc.FixNull(dt.Rows[i]["SV_Value"]).Trim();
                }
            }
            catch (Exception)
            {
            }
        }
        public bool Internal_SetSystemValue(string key,string Value)
        {
            string sql;
            sql = string.Format("Select SV_Value from ECS_System_Values Where SV_Name='{0}'", modFunc.FixNull(key).Replace("'", "''"));
            DataTable dt = p_Glb.DB.FillDataTable(sql);

            string safeKey = modFunc.FixNull(key).Replace("'", "''");
            string safeValue = modFunc.FixNull(Value).Replace("'", "''");
            if (dt.Rows.Count > 0)
                sql = string.Format("UPDATE ECS_System_Values SET SV_Value = N'{1}' WHERE(SV_Name = '{0}')", safeKey,safeValue);
            else
                sql = string.Format("INSERT INTO ECS_System_Values(SV_Name, SV_Value)VALUES('{0}', N'{1}')", safeKey,safeValue);

            bool ret = false;
            try
            {
                ret = p_Glb.DB.ExecuteNonQuery(sql);
            }
            catch (Exception)
            {
            }
            return ret;
        }
        public string Get_Error_Desc(long err_Id,long AccId=0)
        {
            p_Glb.Vars.p_ErrorNumber = err_Id;
            string err="";
	        switch  (err_Id)
	        {
		        case 11:
                    err = "لا يوجد ترخيص لعمل منظومة الميزان المصرفية على هذا الفرع";
            	    break;
		        case 99:
                    err = "قاعدة البيانات غير مكتملة";
            	    break;
		        case 100:
                    err = "اصدار قاعدة البيانات غير متطابق";
            	    break;
		        case 101:
                    err = "لم يتم الاتصال بقاعدة البيانات";
            	    break;
		        case 106:
                    err = "لا يوجد اتصال بالمزود الرئيسي";
            	    break;
		        case 107:
                    err = "هذا البرنامج لا يعمل";
            	    break;
		        case 108:
                    err = "يجب تحديث النواة";
            	    break;
		        case 111:
                    err = "لا يمكن الاتصال";
            	    break;
		        case 130:
                    err = "ملف الحسابات العامة غير موجود";
            	    break;
		        case 600:
                    err = "حساب مخزون دفاتر الصكوك غير معرف في اعدادات النظام";
            	    break;
		        case 620:
                    err = "حساب دمغة  دفاتر الصكوك غير معرف في اعدادات النظام";
            	    break;
		        case 621:
                    err = "حساب عمولة دفاتر الصكوك غير معرف في اعدادات النظام";
            	    break;
		        case 3251:
                    err = "هذه البيانات للعرض فقط";
            	    break;
                case 8200:
                    err = "خطأ في تنفيذ العملية";
                    break;
		        case 9029:
                    err = "حساب  #AcNum# (#AccName#) تحت الاجراء/Nيرجى مراجعة الاوامر المستديمة أو القروض.";
            	    break;
                case 9040:
                    err = "هذه الحساب غير موجود";
                    break;
                case 9104:
                   err = "حساب #AcNum# (#AccName#) لديه ملاحظات لا يمكن تجاوزها";
            	    break;
		        case 9211:
                    err = "القيد غير موجود";
            	    break;

		        case 9218:
                err = "لا يمكن إجراء قيد بعملات مختلفة من خلال هذا الاإجراء";
				break;

		        case 9219:
                    err = "الصك لا يخص الحركة";
            	    break;
		        case 9220:
                    err = "لا يمكن حذف هذه الحركة. هذه الحركة تخص قيود حرة";
					break;
		        case 9700:
                    err = "الصك لا يخص حساب  #AcNum# ( #AccName# )";
            	    break;
		        case 9708:
                    err = "هذا الدفتر او احد صكوكه مستخدمة";
            	    break;
		        case 9713:
                     err = "لا يمكن التعامل مع صك محجوز";
            	    break;
		        default:
			        System.Data.DataTable dt=  p_Glb.DB.FillDataTable(string.Format("SELECT Err_Desc FROM ECS_System_Error WHERE Err_ID={0}",err_Id));
                    if(dt.Rows.Count>0)
                        err=modFunc.FixNull(dt.Rows[0]["Err_Desc"]);
            	    break;
	        }

            if (AccId != 0 & (err.ToUpper().Contains("#ACNUM#") | err.ToUpper().Contains("#ACCNAME#")))
            {
                DataTable dt=  p_Glb.DB.FillDataTable(string.Format("select Ma_AcNum,Ma_Name from ECS_Master where Ma_AccId={0}",AccId));
                if (dt.Rows.Count>0)
                {
                    string AcNum = modFunc.FixNull(dt.Rows[0]["Ma_AcNum"]);
                    string AccName = modFunc.FixNull(dt.Rows[0]["Ma_Name"]);

                    err = System.Text.RegularExpressions.Regex.Replace(err, "#ACCNAME#", AccName, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    err = System.Text.RegularExpressions.Regex.Replace(err, "#ACNUM#", AcNum, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                }
            }
	        return err;
        }

        public void RaiseInternalError(long Error_Num,long AccId=0)
        {
            if (Error_Num != 0)
            {
                p_Glb.Vars.p_ErrorNumber = Error_Num;
                p_Glb.Vars.p_Error_Desc = Get_Error_Desc(Error_Num, AccId);
                RaiseInternalError(p_Glb.Vars.p_Error_Desc);
            }
        }
        public void RaiseInternalError(string R)
        {
            modFunc.Write_To_Log(R);
            while (R.Length > 3 && R.Substring(0, 4).ToUpper() == "ERR_")
            {
                R = R.Substring(4);
            }
            throw new InvalidOperationException(R);
        }
        public void int_fill_CCY_Details(int CCY_Id, ref string CCY_Name, ref string CCY_Format, ref int CCY_Power,ref string CCY_symbol)
        {   

              string sql=string.Format("SELECT CCY_Desc,CCY_Symbol,CCY_Zero FROM ECS_Currency WHERE(CCY_Id = {0})", CCY_Id);
              DataTable dt = p_Glb.DB.FillDataTable(sql);
              if (dt.Rows.Count > 0)
              {
                  CCY_Name = modFunc.FixNull(dt.Rows[0]["CCY_Desc"]);
                  CCY_symbol = modFunc.FixNull(dt.Rows[0]["CCY_Symbol"]);
                  int CCY_Zero = modFunc.FixInt(dt.Rows[0]["CCY_Zero"]);
                  CCY_Power = int.Parse(Math.Pow(10, CCY_Zero).ToString());
                  CCY_Format = p_Glb.Vars.CY_FORMAT + CCY_Power.ToString().Replace("1", "").Trim();
              }
        }
        public void Internal_GetDatabases(string MainDatabase="")
        {
            p_Glb.Vars.p_Database_Sign = "";
            p_Glb.Vars.p_Database_HS = "";
            p_Glb.Vars.p_Database_LCS = "";
            p_Glb.Vars.p_Database_Live = "";

            if (MainDatabase == "") MainDatabase = p_Glb.Vars.p_Database_Current;
            MainDatabase = MainDatabase.Substring(0, MainDatabase.IndexOf("_") + 1);

            string sql = "SELECT name FROM master.dbo.sysdatabases WHERE(name LIKE N'" + MainDatabase + "%')ORDER BY name";

            DataTable dt;
            string Databases = "Databases^Flag|";
            try
            {
                dt = p_Glb.DB.FillDataTable(sql);
                for (int i = 0; i <= dt.Rows.Count - 1; i++)
                {
                    string Db = modFunc.FixNull(dt.Rows[i]["name"]).ToUpper();
                    string Flag="DB";

                    if (Db.Contains("_HS")) { Flag = "HS"; p_Glb.Vars.p_Database_HS = Db; }
                    if (Db.Contains("_SG")) { Flag = "SG"; p_Glb.Vars.p_Database_Sign = Db; }
                    if (Db.Contains("_LCS")) { Flag = "LCS"; p_Glb.Vars.p_Database_LCS = Db; }
                    if (Db.Contains("_PK")) { Flag = "PK"; p_Glb.Vars.p_Database_PK = Db; }
                    if(Flag=="DB")
                    {
                        p_Glb.Vars.p_Database_Live = Db;
                        if(String.Compare(Db,p_Glb.Vars.p_Database_Current)<0) p_Glb.Vars.p_Database_Prev = Db;
                    } 

                    Databases = Databases + Db + "^" + Flag + "|";
                }
                Databases = Databases.Substring(0, Databases.Length - 1);
                dt.Dispose();
            }
            catch (Exception)
            {
            }

            string[] DTBS = Databases.TrimEnd('|').Split('|');
            p_Glb.Vars.p_Dbases_Array = new string[DTBS.Length, 2];
            for (int i = 0; i <= DTBS.Length - 1; i++)
            {
                string[] kv = DTBS[i].Split('^');
                p_Glb.Vars.p_Dbases_Array[i, 0] = kv[0];
                p_Glb.Vars.p_Dbases_Array[i, 1] = kv[1];
            }
        }
        public bool Check_Permission(string Pr, long User_Id = 0)
        {
            bool ret = false;
            if (User_Id == 0) User_Id = p_Glb.Vars.p_Current_User_Id;
            p_Glb.Vars.p_Business_Date = modFunc.FixDate(Internal_GetSystemValue("Sys_BusinessDate"));
            if ((p_Glb.Vars.p_CheckPass | User_Id < 0))
                ret = true;
            else
            {
                try
                {
                    string sql = "Select * from {0}.dbo.ECS_User_Permission Where UP_User_Id={1} and UP_Function_Id='{2}'";
                    DataTable dt = p_Glb.DB.FillDataTable(string.Format(sql, p_Glb.Vars.p_Database_Live, User_Id, modFunc.FixNull(Pr).Replace("'", "''")));
                    ret = dt.Rows.Count > 0; 
                }
                catch (Exception)
                {
                }
            }
            if (p_Glb.Vars.p_Is_System_User) ret = true;
            return ret;
        }
        public string Get_LastDatabase(string db, string Server)
        {
            string ret = db;
            string MainDb = db.Substring(0, db.IndexOf("_#")) + "_";
            string sql = "SELECT TOP (1) name FROM master.dbo.sysdatabases WHERE (name LIKE N'{0}0%') OR (name LIKE N'{0}1%') OR (name LIKE N'{0}2%') OR (name LIKE N'{0}3%') OR (name LIKE N'{0}4%') OR (name LIKE N'{0}5%') OR (name LIKE N'{0}6%') OR (name LIKE N'{0}7%') OR (name LIKE N'{0}8%') OR (name LIKE N'{0}9%') ORDER BY name DESC";
            if (p_Glb.Vars.p_Conn.State != ConnectionState.Closed) p_Glb.Vars.p_Conn.Close();
            p_Glb.Vars.p_Conn.ConnectionString = string.Format("Data Source={0};Initial Catalog={1};User ID={2};password={3}", Server, "master", p_Glb.Vars.SQL_Username, p_Glb.Vars.SQL_Password);
            try { p_Glb.Vars.p_Conn.Open(); } catch (Exception) { }
            DataTable dt = p_Glb.DB.FillDataTable(string.Format(sql, MainDb));
            if (dt.Rows.Count > 0) ret = modFunc.FixNull(dt.Rows[0].ItemArray[0]);
            dt.Dispose();
            p_Glb.Vars.p_Conn.Close();
            return ret;
        }
        public long Acc_Hidden_Level(long AccId)
        {
            return 0;
        }
        public bool internal_GetFile(string sql, string fileName)
        {
            bool ret = false;
            try
            {
                File.Delete(fileName);
            }
            catch (Exception)
            {
            }
            try
            {
                DataTable dt = p_Glb.DB.FillDataTable(sql);
                Byte[] fileBytes = (byte[])dt.Rows[0][0];
                File.WriteAllBytes(fileName, fileBytes);
                ret = true;
                dt.Dispose();
            }
            catch (Exception)
            {
                
            }
            return ret;
        }

        public void Initialize_Branch_Database()
        {
            if (p_Glb.Vars.p_Conn.State == ConnectionState.Open)
                RunOnce();

            try
            {
                System.Data.DataTable dt = p_Glb.DB.FillDataTable("SELECT US_Id FROM ECS_Users WHERE(US_LoginName = N'admin')");
                if (dt.Rows.Count>0)
                    p_Glb.Vars.p_Admin_Id = modFunc.FixInt(dt.Rows[0]["US_Id"].ToString());
                dt.Dispose();
            }
           catch (Exception)
            {
                
            }

            p_Glb.Vars.p_Mode_User_Edit = modFunc.FixInt(Internal_GetSystemValue("Mode_User_Edit"));
            string sDT = Internal_GetSystemValue("Sys_YearStart");
            if (!modFunc.IsDate(sDT)) sDT = p_Glb.Vars.p_Business_Date.Year.ToString() + "/01/01";
            p_Glb.Vars.p_Year_Start = modFunc.FixDate(sDT);
            sDT = Internal_GetSystemValue("Sys_YearEnd");
            if (!modFunc.IsDate(sDT)) sDT = p_Glb.Vars.p_Business_Date.Year.ToString() + "/12/31";
            p_Glb.Vars.p_Year_End = modFunc.FixDate(sDT);

            string Temp = Environment.GetEnvironmentVariable("Temp");
            System.IO.Directory.CreateDirectory(Temp);

            p_Glb.Vars.p_Fina_Path = modFunc.FixPath(Internal_GetSystemValue("Sys_Fina_Path"));
            p_Glb.Vars.mdb_ccTrusts = Temp  + @"\~msbin";
            File.WriteAllBytes(p_Glb.Vars.mdb_ccTrusts, Resources.ccTrusts);
        }
      
        public bool AddJornal(string Func_Id, string Param,long AccId=0,long Amount=0)
        {
            bool ret=false;



            if (!p_Glb.Vars.p_Jornal_manual)
            {
                string Dt = internal_GetServerDateTime().ToString("yyyy-MM-dd HH:mm:ss");
                string BD = p_Glb.Vars.p_Business_Date.ToString("yyyy-MM-dd");
                string sql = "INSERT INTO ECS_Jornal(Jr_User_Id,Jr_Ws_Id,Jr_Function_Id,JrFunction_Flag,Jr_Date,Jr_AccId,Jr_Amount,Jr_Parameters,Jr_BssDate)VALUES({0},N'{1}',N'{2}',{3},CONVERT(DATETIME,'{4}',102),{5},{6},N'{7}',CONVERT(DATETIME,'{8} 00:00:00',102))";
                sql = string.Format(sql, p_Glb.Vars.p_Current_User_Id, p_Glb.Vars.p_WS_Id, modFunc.FixNull(Func_Id).Replace("'", "''"), p_Glb.Vars.p_App_Id, Dt, AccId, Amount, modFunc.FixNull(Param).Replace("'", "''"), BD);
                ret = p_Glb.DB.ExecuteNonQuery(sql);
            }
            return ret;
         }
        void RunOnce()
        {
            new modFixDB(p_Glb);
         }
        public bool IsDebug()
        {
#if DEBUG
            return true;
#else
            return false;
#endif
        }
    }
}
