/*
 * Holds the state shared by the library. It builds one instance of each internal module, passes
 * itself to each one so they can reach one another and the Vars settings struct, and prepares a
 * log folder. It also offers text helpers: a character-mirror transform, an MD5 hex digest, and a
 * hex-XOR decoder. Get_Lic decodes a stored value with ReSecret and compares its fields with Vars.
 * Add_Sys_Log, called at the start of most operations, writes nothing until Vars.p_verbos is
 * positive and Vars.p_Database_Current is set.
 */
using System;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MilaVio
{
    /// <summary>
    /// توفير معلومات خارجية وحفظ متغيرات مهمة
    /// </summary>
    public class clsGlobal
    {
        internal modAccounts Accounts;
        internal modClearance Clearance;
        internal modCheque Cheque;
        internal modResierve Resierve;
        internal modStandingOrder StandingOrder;
        internal modTransaction Transaction;
        internal modUsers Users;
        internal modObrilio Obrilio;
        public clsStructer.structVars Vars;
        internal modDB DB;

        private string LogFile;

        /// <summary>
        /// البدء بتشغيل مكتبة المزان
        /// </summary>
        public clsGlobal()
        {
            Accounts = new modAccounts(this);
            Clearance = new modClearance(this);
            Cheque = new modCheque(this);
            Resierve = new modResierve(this);
            StandingOrder = new modStandingOrder(this);
            Transaction = new modTransaction(this);
            Users = new modUsers(this);
            Obrilio = new modObrilio(this);
            DB = new modDB(this);
            // The log path is a two-level folder under the common application data folder.
            // CreateDirectory does nothing when the folder already exists, and failures are
            // ignored here, so a folder that cannot be made only shows up when Add_Sys_Log opens
            // its file.
            LogFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            LogFile += "\\DORDANOR";
            try { Directory.CreateDirectory(LogFile); }
            catch { }
            LogFile += "\\ObrilioClass";
            try { Directory.CreateDirectory(LogFile); }
            catch { }
        }
        /// <summary>
        /// تصفير متغيرات الاخطاء
        /// </summary>
        public void Error_Clear()
        {
            Vars.p_ErrorNumber = 0;
            Vars.p_ErrorAccId = 0;
            Vars.p_Error_Desc = "";
        }
        /// <summary>
        /// Each character found in Key is swapped for the one at the same distance from the other
        /// end: index i becomes 61 minus i, so '0' becomes 'z' and 'A' becomes 'p'. Characters
        /// outside Key pass through unchanged, and applying the method twice gives back the input.
        /// </summary>
        public string SimpleSecrit(string data)
        {
            string Key = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
            string x = "";
            string long1 = "";
            for (int i = 0; i < data.Length; i++)
            {

                string cor1 = data.Substring(i, 1);
                int long2 = Key.IndexOf(cor1);
                if (long2 >= 0)
                    long1 = Key.Substring(Key.Length - long2 - 1, 1);
                else
                    long1 = cor1;
                x += long1;
            }
            return x;
        }
        /// <summary>
        /// Hash string
        /// </summary>
        /// <param name="strToHash">input string</param>
        /// <returns>hashed string</returns>
        public string MD5(string strToHash)
        {
            //create new instance of md5
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            //convert the input text to array of bytes
            byte[] hashBytes = Encoding.UTF8.GetBytes(strToHash);
            //compute the hash
            hashBytes = md5.ComputeHash(hashBytes);
            //get the hashed string
            StringBuilder sb = new StringBuilder();
            // Each of the 16 digest bytes becomes two lowercase hex digits, giving a 32-character
            // string.
            foreach (byte b in hashBytes)
                sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// فك التشفير
        /// </summary>
        /// <param name="Data">الداتا</param>
        /// <param name="Key">المفتاح</param>
        /// <returns>فك التشفير</returns>
        public string ReSecret(string Data, string Key)
        {
            string Ky = "";
            // The key is repeated until it is at least twice Data's length, which is more than the
            // one key character each hex pair needs.
            while (Ky.Length < (Data.Length * 2)) { Ky += Key; }
            string rslt = null;
            // Braces and dashes are removed, so input grouped with them decodes the same as plain
            // hex.
            Data = Data.Replace("{", "");
            Data = Data.Replace("}", "");
            Data = Data.Replace("-", "");
            // The first three remaining characters are skipped. With fewer than three left,
            // Substring throws.
            string tmp = Data.Substring(3);
            for (int i = 0; i < tmp.Length; i += 2)
            {
                // Each hex pair is XORed with the next key character. Example: pair "61" (97) with
                // key character 'B' (66) gives 35, the character '#'. An odd trailing character
                // makes Substring(i, 2) throw, and an empty remainder returns null.
                int j = (Convert.ToInt32((tmp.Substring(i, 2)), 16));
                int k = Convert.ToChar(Ky.Substring(i / 2, 1));
                rslt = rslt  +  ((char)(j ^ k)).ToString();
            }//for
            return rslt;
        }//ReSecret


        /// <summary>
        /// معرفة صلاحية الاسم لمزان
        /// </summary>
        /// <returns>صالح لمرزان</returns>
        public bool Get_Lic()
        {
            // The decoded value holds '|'-separated fields, and field 0 is not checked. Field 1
            // must equal the live database name in upper case, field 2 the bank id, field 3 the
            // branch id, and field 4 is a date the server time must not pass. A failed read or
            // decode leaves tServer empty.
            bool x = true;
            string tServer = "";
            string SQL = "SELECT SV_Value FROM {0}.dbo.DORDANOR_System_Values WHERE(SV_Name = 'Mode_Server')";
            try
            {
                DataTable Dt = DB.FillDataTable(string.Format(SQL, Vars.p_Database_Live));
                tServer = modFunc.FixNull(Dt.Rows[0][0]);
                tServer = ReSecret(tServer, Vars.p_secKey).ToUpper().Trim();
                Dt.Dispose();
            }
            catch (Exception) { }
            // Appending seven separators guarantees at least eight fields. An empty or short value
            // then yields empty strings instead of an index error.
            string[] tmD = (tServer + "|||||||").Split('|');
            if (Vars.p_Database_Live.ToUpper() != tmD[1])
                x = false;
            if (Vars.p_Bank_Id != modFunc.FixInt(tmD[2]))
                x = false;
            if (Vars.p_Branch_Id != modFunc.FixInt(tmD[3]))
                x = false;
            DateTime vDate = modFunc.FixDate(tmD[4]);
            // Compare returns 1 only when the server time is later than vDate, which marks the
            // licence invalid.
            if (DateTime.Compare(Obrilio.internal_GetServerDateTime(), vDate) == 1)
                x = false;


            return x;
        }//Get_Lic

        /// <summary>
        /// فتح الدخول المباشر
        /// </summary>
        /// <param name="txt"></param>
        internal void OpenAdvance(string txt)
        {
            Add_Sys_Log("OpenAdvance");
            // The direct-access flag is set only on an exact, case-sensitive match with
            // Const_ChekPass; any other text clears it.
            if (txt == Vars.Const_ChekPass)
                Vars.p_CheckPass = true;
            else
                Vars.p_CheckPass = false;
        }
        /// <summary>
        /// اضافة حركة في اللوق
        /// </summary>
        /// <param name="txtLog">النص</param>
        internal void Add_Sys_Log(params object[] txtLog)
        {
            if (Vars.p_verbos > 0 & !string.IsNullOrEmpty(Vars.p_Database_Current))
            {
                // There is one file per server, database and day. Opening it happens outside the
                // try below, so an I/O error there reaches the caller; only errors in formatting
                // and writing are swallowed.
                string logName = LogFile + "\\log_" + Vars.p_Server + "_" + Vars.p_Database_Current + "-" + DateTime.Now.ToString("yyyyMMdd") + ".log";
                // Open(Append) the log file
                using (StreamWriter w = new FileInfo(logName).AppendText())
                {
                    try
                    {
                        int i = 0;
                        string tmp = "";
                        foreach (object item in txtLog)
                        {
                            string txtN;
                            // The first item is written bare, later ones in brackets, and null as
                            // a marker. Example: ("Reverse_Kaid", 5, null) logs "Reverse_Kaid [5]
                            // [#NULL#]" after the time.
                            if (item == null)
                                tmp = tmp + "[#NULL#] ";
                            else
                            {
                                // Carriage returns become spaces and line feeds are dropped, so
                                // each call stays on one log line.
                                txtN = item.ToString().Trim().Replace("\r", " ").Replace("\n", "");
                                if (i == 0)
                                    tmp = tmp + txtN + " ";
                                else
                                    tmp = tmp + "[" + txtN + "] ";
                            }
                            i = i + 1;
                        }
                        string logLine = DateTime.Now.ToString("HH:mm:ss") + ": " + tmp.Trim();
                        w.WriteLine(logLine);
                    }
                    catch (Exception) { }
                }
            }

        }//Add_Sys_Log

    }//Global

}
