/*
 * Opens the SQL Server connection kept in p_Glb.Vars, loads the bank, branch, business date and
 * default-currency settings into p_Glb.Vars, and checks a user's login against ECS_Users.
 * OpenConnection runs Internal_OpenConnection and then the licence check. A failed open or a
 * failed licence check returns false with LastError_Desc set. The read-only properties only read
 * p_Glb.Vars, so they show what the last opening and login stored.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace MilaVio
{
    /// <summary>
    /// فتح قاعدة البيانات والدخول وقيم النظام
    /// </summary>
    public class clsSystem
    {
        private clsGlobal p_Glb;

        public clsSystem(clsGlobal glb)
        {
            p_Glb = glb;
        }

        /// <summary>
        /// Each property reads p_Glb.Vars at call time, so it shows the latest opening or login
        /// rather than a copy taken earlier.
        /// </summary>
        public string Session_Id { get { return p_Glb.Vars.p_Session_Id; } }
        public int Bank_Id { get { return p_Glb.Vars.p_Bank_Id; } }
        public int Branch_Id { get { return p_Glb.Vars.p_Branch_Id; } }
        public string Bank_Name { get { return p_Glb.Vars.p_Bank_Name; } }
        public string Branch_Name { get { return p_Glb.Vars.p_Branch_Name; } }
        public string Branch_Type { get { return p_Glb.Vars.p_Branch_Type; } }
        public int Branch_ClearanceZone { get { return p_Glb.Vars.p_Branch_ClearanceZone; } }
        public int DefCurrency { get { return p_Glb.Vars.p_DefCurrency; } }
        public DateTime Business_Date { get { return p_Glb.Vars.p_Business_Date; } }
        public string Version { get { return modFunc.GetVer(); } }
        public long LastError { get { return p_Glb.Vars.p_ErrorNumber; } }
        public string LastError_Desc { get { return p_Glb.Vars.p_Error_Desc; } }

        /// <summary>
        /// فتح الاتصال بقاعدة البيانات ثم التحقق من الترخيص
        /// </summary>
        /// <param name="db">اسم القاعدة، و _# تعني آخر قاعدة سنوية</param>
        public bool OpenConnection(string Server, ref string db, int App_Id)
        {
            p_Glb.Add_Sys_Log("OpenConnection", Server, db, App_Id);
            if (!Internal_OpenConnection(Server, ref db, App_Id)) return false;
            // A licence failure undoes the session: Session_Id is cleared and the connection
            // closed, while the other values filled by Internal_OpenConnection stay in p_Glb.Vars.
            if (!p_Glb.Get_Lic())
            {
                p_Glb.Vars.p_Error_Desc = p_Glb.Obrilio.Get_Error_Desc(11);
                p_Glb.Vars.p_Session_Id = null;
                p_Glb.Vars.p_Conn.Close();
                return false;
            }
            return true;
        }

        /// <summary>
        /// The opening without the licence check; OpenConnection asks Get_Lic after it.
        /// </summary>
        internal bool Internal_OpenConnection(string Server, ref string db, int App_Id)
        {
            p_Glb.Error_Clear();
            // A name containing "_#" is replaced by what Get_LastDatabase returns for it on this
            // server; because db is passed by ref, the caller gets the resolved name back.
            if (db.Contains("_#")) db = p_Glb.Obrilio.Get_LastDatabase(db, Server);
            // SqlConnection refuses a new ConnectionString while it is open, so any connection
            // that is not Closed, whether open or broken, is closed first.
            if (p_Glb.Vars.p_Conn.State != ConnectionState.Closed) p_Glb.Vars.p_Conn.Close();
            p_Glb.Vars.p_Conn.ConnectionString = string.Format("Data Source={0};Initial Catalog={1};User ID={2};password={3}", Server, db, p_Glb.Vars.SQL_Username, p_Glb.Vars.SQL_Password);
            // An exception from Open is swallowed and the State test that follows decides, so any
            // failure to open ends as false with the description of error 101.
            try { p_Glb.Vars.p_Conn.Open(); }
            catch (Exception) { }
            if (p_Glb.Vars.p_Conn.State != ConnectionState.Open)
            {
                p_Glb.Vars.p_Error_Desc = p_Glb.Obrilio.Get_Error_Desc(101);
                return false;
            }
            // Server, upper-cased database name and App_Id are stored only after the open
            // succeeded, so a failed attempt keeps the earlier ones; the p_Live test below
            // compares the upper-cased name with p_Database_Live as is.
            p_Glb.Vars.p_Server = Server;
            p_Glb.Vars.p_Database_Current = db.ToUpper();
            p_Glb.Vars.p_App_Id = App_Id;
            p_Glb.Obrilio.Internal_GetDatabases();

            // All ten values are fetched in this one call; each line below reads its value back by
            // the same name from that list and converts it with FixDate or FixInt where needed.
            p_Glb.Obrilio.Internal_FillSystemValue("Sys_BusinessDate", "Sys_Bank_Id", "Sys_Branch_Id", "Sys_Bank_Name", "Sys_Branch_Name",
                "Sys_Branch_Type", "Sys_ClearanceZone", "Sys_DefCurrency", "Const_Tr_Credit", "Const_Tr_Debit");
            p_Glb.Vars.p_Business_Date = modFunc.FixDate(p_Glb.Obrilio.Internal_GetSystemValue_FromList("Sys_BusinessDate"));
            p_Glb.Vars.p_Bank_Id = modFunc.FixInt(p_Glb.Obrilio.Internal_GetSystemValue_FromList("Sys_Bank_Id"));
            p_Glb.Vars.p_Branch_Id = modFunc.FixInt(p_Glb.Obrilio.Internal_GetSystemValue_FromList("Sys_Branch_Id"));
            p_Glb.Vars.p_Bank_Name = p_Glb.Obrilio.Internal_GetSystemValue_FromList("Sys_Bank_Name");
            p_Glb.Vars.p_Branch_Name = p_Glb.Obrilio.Internal_GetSystemValue_FromList("Sys_Branch_Name");
            p_Glb.Vars.p_Branch_Type = p_Glb.Obrilio.Internal_GetSystemValue_FromList("Sys_Branch_Type");
            p_Glb.Vars.p_Branch_ClearanceZone = modFunc.FixInt(p_Glb.Obrilio.Internal_GetSystemValue_FromList("Sys_ClearanceZone"));
            p_Glb.Vars.p_DefCurrency = modFunc.FixInt(p_Glb.Obrilio.Internal_GetSystemValue_FromList("Sys_DefCurrency"));
            p_Glb.Vars.p_Tr_Credit = modFunc.FixInt(p_Glb.Obrilio.Internal_GetSystemValue_FromList("Const_Tr_Credit"));
            p_Glb.Vars.p_Tr_Debit = modFunc.FixInt(p_Glb.Obrilio.Internal_GetSystemValue_FromList("Const_Tr_Debit"));
            string CCY_Name = "";
            // Must follow the Sys_DefCurrency line, since it looks up p_DefCurrency; format, power
            // and symbol go straight into Vars by ref and the name is dropped.
            p_Glb.Obrilio.int_fill_CCY_Details(p_Glb.Vars.p_DefCurrency, ref CCY_Name, ref p_Glb.Vars.p_DefCurrency_Format, ref p_Glb.Vars.p_DefCurrency_Power, ref p_Glb.Vars.p_DefCurrency_Symbol);

            // Older yearly databases are display-only (error 3251).
            p_Glb.Vars.p_Live = p_Glb.Vars.p_Database_Current == p_Glb.Vars.p_Database_Live;
            p_Glb.Obrilio.Initialize_Branch_Database();
            // A new GUID session id is issued only at the end, after every step above has run.
            p_Glb.Vars.p_Session_Id = Guid.NewGuid().ToString();
            return true;
        }

        /// <summary>
        /// دخول المستخدم
        /// </summary>
        public bool Login(string LoginName, string Password, string WS_Id)
        {
            p_Glb.Add_Sys_Log("Login", LoginName, WS_Id);
            DataTable dt = p_Glb.DB.FillDataTable("SELECT US_Id,US_Name,US_Password,US_CLimit,US_DLimit,US_FLimit,US_AccId FROM ECS_Users WHERE US_LoginName=@Login",
                new SqlParameter("@Login", modFunc.FixNull(LoginName)));
            // An unknown login name returns false and leaves the previous user's fields in
            // p_Glb.Vars untouched; no error description is set.
            if (dt.Rows.Count == 0) return false;
            // The stored US_Password goes through FixNull, is trimmed and lowercased, then is
            // compared with p_Glb.MD5 of the given password; on a mismatch nothing is stored.
            if (modFunc.FixNull(dt.Rows[0]["US_Password"]).Trim().ToLower() != p_Glb.MD5(Password)) return false;
            p_Glb.Vars.p_Current_User_Id = modFunc.FixInt(dt.Rows[0]["US_Id"]);
            p_Glb.Vars.p_Current_User_LoginName = LoginName;
            p_Glb.Vars.p_Current_User_Name = modFunc.FixNull(dt.Rows[0]["US_Name"]);
            p_Glb.Vars.p_Current_User_CLimit = modFunc.FixLong(dt.Rows[0]["US_CLimit"]);
            p_Glb.Vars.p_Current_User_DLimit = modFunc.FixLong(dt.Rows[0]["US_DLimit"]);
            p_Glb.Vars.p_Current_User_FLimit = modFunc.FixLong(dt.Rows[0]["US_FLimit"]);
            p_Glb.Vars.p_Current_User_AccId = modFunc.FixLong(dt.Rows[0]["US_AccId"]);
            p_Glb.Vars.p_WS_Id = WS_Id;
            return true;
        }

        public string SystemValue_Get(string Name)
        {
            p_Glb.Add_Sys_Log("SystemValue_Get", Name);
            return p_Glb.Obrilio.Internal_GetSystemValue(Name);
        }

        /// <summary>
        /// قيمة نظام لفرع واحد
        /// </summary>
        public string RMT_SystemValue_Get(string Name, int Branch)
        {
            p_Glb.Add_Sys_Log("RMT_SystemValue_Get", Name, Branch);
            // Both name and branch must match; with no row the result is an empty string, and the
            // SV_Value of a found row goes through FixNull.
            DataTable dt = p_Glb.DB.FillDataTable("SELECT SV_Value FROM RMT_System_Values WHERE SV_Name=@Name AND SV_Branch=@Branch",
                new SqlParameter("@Name", modFunc.FixNull(Name)), new SqlParameter("@Branch", Branch));
            return dt.Rows.Count > 0 ? modFunc.FixNull(dt.Rows[0][0]) : "";
        }

        public void OpenAdvance(string txt)
        {
            p_Glb.OpenAdvance(txt);
        }

        public DateTime Get_ServerDateTime()
        {
            return p_Glb.Obrilio.internal_GetServerDateTime();
        }
    }
}
