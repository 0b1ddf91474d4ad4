/*
 * Builds one shared clsGlobal object, resets the settings it holds in Vars to known defaults,
 * records the caller's verbosity, and then creates the feature objects that callers reach through
 * this class's public fields. Every one of those objects except Structer receives the same
 * clsGlobal instance. The connection, credentials, business dates and current-user data held in
 * Vars are therefore shared state seen by each of them. Dispose writes a closing entry to the
 * system log through that same instance.
 */
using System;

namespace MilaVio
{
    public  class Main:IDisposable
    {
        /// <summary>
        /// Created in Start and handed to nearly every module; it is the single holder of the state
        /// kept in Vars for this instance.
        /// </summary>
        private clsGlobal p_Glb;
        /// <summary>
        /// Because this field is named System, the name System inside this class refers to it
        /// rather than to the namespace, which is why init reaches the SQL client through
        /// global::System.
        /// </summary>
        public clsSystem System;
        public clsAccount Account;
        public clsTransaction Transaction;
        public clsCheque Cheque;
        public  clsClearans Clearans;
        public clsCurrency Currency;
        public clsStructer Structer;
        public clsSystemData Data;
        public clsResierve Resierve;
        public clsExternal External;
        public clsISO ISO;

        /// <summary>
        /// Passes the verbosity level on to Start; the parameterless constructor uses 0 instead.
        /// </summary>
        public Main(int Verbos)
        {
            Start(Verbos);
        }

        public Main()
        {
            Start();
        }


        /// <summary>
        /// The order matters: p_Glb must exist before init writes to its Vars, and the defaults and
        /// verbosity are set before any module receives p_Glb. A module that reads them while it is
        /// being constructed therefore sees these values.
        /// </summary>
        private void Start(int Verbos = 0)
        {
            p_Glb = new clsGlobal();
            init();

            p_Glb.Vars.p_verbos = Verbos;

            System = new clsSystem(p_Glb);
            Account = new clsAccount(p_Glb);
            Transaction = new clsTransaction(p_Glb);
            Cheque = new clsCheque(p_Glb);
            Clearans = new clsClearans(p_Glb);
            Currency = new clsCurrency(p_Glb);
            // Structer is the only module built without the shared global object.
            Structer = new clsStructer();
            Data = new clsSystemData(p_Glb);
            Resierve = new clsResierve(p_Glb);
            External = new clsExternal(p_Glb);
            ISO = new clsISO(p_Glb);
        }

        private void init()
        {
            // A new connection object is created here, with no connection string set in this
            // method.
            p_Glb.Vars.p_Conn = new global::System.Data.SqlClient.SqlConnection();
            p_Glb.Vars.Exclude_App = "55"; //Exclude from Database , Bacth Process (Eod, Sod, Olines)

            p_Glb.Vars.p_CheckPass = false;
            // The check password, the SQL credentials and the security key are each passed through
            // SimpleSecrit before being stored in Vars.
            p_Glb.Vars.Const_ChekPass = p_Glb.SimpleSecrit("CHECK_PASS_PLACEHOLDER");

            p_Glb.Vars.SQL_Username = p_Glb.SimpleSecrit("SQL_USERNAME_PLACEHOLDER");
            p_Glb.Vars.SQL_Password = p_Glb.SimpleSecrit("SQL_PASSWORD_PLACEHOLDER");
            p_Glb.Vars.p_secKey = p_Glb.SimpleSecrit("SECURITY_KEY_PLACEHOLDER");

            // No digit placeholders follow the decimal point, so amounts formatted with this are
            // rounded to whole units and grouped in threes.
            p_Glb.Vars.CY_FORMAT = "###,###,###,##0.";
            // new DateTime() equals DateTime.MinValue, so these dates hold that value until
            // something assigns them.
            p_Glb.Vars.p_Business_Date = new DateTime();
            p_Glb.Vars.p_PrevBusiness_Date = new DateTime();
            p_Glb.Vars.p_Bank_Name = null;
            p_Glb.Vars.p_Branch_Name = null;
            p_Glb.Vars.p_Branch_Id= 0;
            p_Glb.Vars.p_Bank_Id = 0;
            p_Glb.Vars.p_Branch_Type = null;
            p_Glb.Vars.p_DefCurrency = 0;
            p_Glb.Vars.p_DefCurrency_Power = 0;
            p_Glb.Vars.p_DefCurrency_Format = null; 
            p_Glb.Vars.p_DefCurrency_Symbol = null;
            p_Glb.Vars.p_Mode_Loans = false;
            p_Glb.Vars.p_Tr_Balance = 0;
            p_Glb.Vars.p_Mode_OverDraft_Cash = false; //True Overdraft Cash False Overdraft Credit
            p_Glb.Vars.p_WS_Id = null; //Global
            p_Glb.Vars.p_EodFlag = 0;
            p_Glb.Vars.p_Live = false;
            p_Glb.Vars.p_Mode_Islamic = false;
            p_Glb.Vars.p_Server = null;
            p_Glb.Vars.p_Mod_CheckChq = 0;
            p_Glb.Vars.p_Tr_Credit = 0;
            p_Glb.Vars.p_Tr_Debit = 0;
            p_Glb.Vars.p_Res_StandOrder = 0;
            p_Glb.Vars.p_Dbases_Array = null;
            p_Glb.Vars.p_Database_Current = null;
            p_Glb.Vars.p_Database_Live = null;
            p_Glb.Vars.p_Database_Sign =null;
            p_Glb.Vars.p_Database_HS = null;
            p_Glb.Vars.p_Database_LCS = null;
            p_Glb.Vars.p_Database_Prev = null;
            p_Glb.Vars.p_Current_User_Id = 0;
            p_Glb.Vars.p_Current_User_LoginName = null;
            p_Glb.Vars.p_Current_User_Name = null;
            p_Glb.Vars.p_Current_User_CLimit = 0;
            p_Glb.Vars.p_Current_User_DLimit =0;
            p_Glb.Vars.p_Current_User_FLimit = 0;
            p_Glb.Vars.p_Current_User_MultiBranch = false;
            p_Glb.Vars.p_Current_User_Active = false;
            p_Glb.Vars.p_Current_User_GroupId = 0;
            p_Glb.Vars.p_Current_User_Acc_Num = null;
            p_Glb.Vars.p_Current_User_AccId = 0;
            p_Glb.Vars.p_Current_User_GropManager = false;
            p_Glb.Vars.p_Current_User_BankManager = false;
            p_Glb.Vars.p_Admin_Id = 0;
            // p_App_Id starts at -1, unlike the other ids here, which start at 0.
            p_Glb.Vars.p_App_Id = -1;
            p_Glb.Vars.p_Log_Id = 0;
            p_Glb.Vars.RecordArray = null;
            p_Glb.Vars.RecordCount = 0;
            p_Glb.Vars.FieldCount = 0;
            p_Glb.Vars.p_SystemTimeout = 0;
            p_Glb.Vars.p_Year_Start = new DateTime();
            p_Glb.Vars.p_Year_End = new DateTime();
            p_Glb.Vars.Log_Path=null;
            p_Glb.Vars.p_Mode_User_Edit = 0; //0 is none 1 is edit user 2 is add user;
            p_Glb.Vars.p_ObrilioLic = false;
            p_Glb.Vars.Mode_ChquType = 0;
            // AutoBeginTrans is the only boolean that init sets to true.
            p_Glb.Vars.AutoBeginTrans = true;
            p_Glb.Vars.p_Transaction_AccountArray_Sum = 0;
            p_Glb.Vars.Transaction_AccountArray = null;
            p_Glb.Vars.p_Transaction_AccountArray_CheckCCy = false;
            p_Glb.Vars.p_LoResCode = 0;
            p_Glb.Vars.p_TrLonD = 0;
            p_Glb.Vars.p_TrLonIntr = 0;
            p_Glb.Vars.p_ErrorNumber = 0;
            p_Glb.Vars.p_ErrorAccId = 0;
            p_Glb.Vars.p_Error_Desc = null;
            p_Glb.Vars.p_ExecuteOk = false;
            p_Glb.Vars.p_Jornal_manual = false;
        }

        /// <summary>
        /// Only writes an "End" entry through Add_Sys_Log, and each call adds another entry.
        /// </summary>
        public void Dispose()
        {
            p_Glb.Add_Sys_Log("End");
        }
    }
}
