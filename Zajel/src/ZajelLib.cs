/*
 * Handles requests over a MilaVio.Main database connection. Send decodes a request, reads its cmd
 * and parameters through JsonLib, and hands the work to the account, transaction and SQL handlers
 * held by cGlobal. Before any account command runs, Check_Order checks the signed tag and records
 * it so that it can be used once. GetAct then finds a session by key or creates one through Login,
 * which keeps it in ActiveList. Connection settings come from the registry in init and can be
 * replaced through Open. Requests and most replies go to a daily log file, and replies are built
 * from marker-delimited fragments that modFunc.FinalResult turns into the final text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Zajel
{
    public class ZajelLib : IDisposable
    {
        /// <summary>
        /// Passed to every OpenConnection call, both for the shared connection in Open and for each
        /// per-user connection in Login.
        /// </summary>
        private const int App_Id = 35;
        /// <summary>
        /// Copied from OpenedData at the end of Open; Send uses it to decide whether commands can
        /// run or must be answered with error 141.
        /// </summary>
        private bool isOpen = false;

        private cGlobal p_Glb = new cGlobal();
        /// <summary>
        /// Sessions created by a successful Login; GetAct searches it by session id. This class
        /// only adds to it.
        /// </summary>
        private List<cStructer.Active> ActiveList = new List<cStructer.Active>();
        public bool OpenedData = false;

        /// <summary>
        /// Read from the RMT_RemoteActive system value on first connection. While it is 0 and the
        /// connection is open, Send answers every request with error 140. Before the first Open it
        /// is also 0, but isOpen is false then, so requests still go through.
        /// </summary>
        private int RMT_State = 0;
        private int EOD_State = 0;

        /// <summary>
        /// Shared connection used for tag checks, account lookups and system values. Each logged-in
        /// user gets a separate MilaVio.Main in Login.
        /// </summary>
        private MilaVio.Main Obrilio = new MilaVio.Main(1);
        private string Obrilio_DB = "";
        private string Obrilio_Server = "";
        private string ZajelVer = "";
        /// <summary>
        /// Set from the ShortText registry value; true makes FinalResult drop the line breaks from
        /// replies.
        /// </summary>
        private bool shortText = false;
        /// <summary>
        /// One parser reused for all requests; Send replaces its body on each call before reading
        /// any value.
        /// </summary>
        private JsonLib jo = new JsonLib();

        /// <summary>
        /// The order matters here. init loads the database name first, so the log lines below can
        /// be written: Add_IIS_Log writes nothing while Obrilio_DB is empty. RunOnce then issues
        /// its schema statements on every construction.
        /// </summary>
        public ZajelLib()
        {
            clsSecBase64.Key = "bios99";
            init();
            Add_IIS_Log("------------------------------------------------------------------------------------------------------------------");
            Add_IIS_Log($": Start Zajel Ver: {this.ZajelVer}");
            RunOnce();
        }
        /// <summary>
        /// Blank arguments keep the current server and database. A connection is attempted only
        /// while the shared connection has no session id. After that, new names are stored but no
        /// reconnect happens, and the result is "" when the earlier connection succeeded.
        /// </summary>
        public string Open(string db = "", string serv = "")
        {
            string r = "";
            if (db.Trim() != "")
            {
                Obrilio_DB = db;
            }
            if (serv.Trim() != "")
            {
                Obrilio_Server = serv;
            }
            try
            {
                if (string.IsNullOrEmpty(Obrilio.System.Session_Id))
                {
                    // The database name is passed by ref, so the name logged and returned is
                    // whatever OpenConnection leaves in it.
                    OpenedData = Obrilio.System.OpenConnection(Obrilio_Server, ref Obrilio_DB, App_Id);
                    Add_IIS_Log($": Open Connection Server: {Obrilio_Server}, Database: {Obrilio_DB}");
                    r = modFunc.errTag;
                    r += ",✓  ♪db♪ : ♪" + Obrilio_DB + "♪";
                    RMT_State = modFunc.FixVal(Obrilio.System.SystemValue_Get("RMT_RemoteActive"));
                    EOD_State = modFunc.FixVal(Obrilio.System.SystemValue_Get("Mode_EOD_State"));
                }
                isOpen = OpenedData;
                if (!isOpen) r = modFunc.Set_Json_Error(141, p_Glb.SysErrorLst[141]);
            }
            catch (Exception ) {
                // Any exception during connecting or reading system values is reported as error
                // 141, and the instance is marked closed.
                r = modFunc.Set_Json_Error(141, p_Glb.SysErrorLst[141]);
                isOpen = false;
            }
            return r;
        }
        /// <summary>
        /// Routes one request and returns the reply. The reply is finalized through FinalResult and
        /// encoded to match the request's prefix, except for ping. Commands other than ping, open
        /// and login need an open connection and a valid, unused tag. The tag is consumed by
        /// Check_Order, so repeating the same tag fails with error 160.
        /// </summary>
        public string Send(string request)
        {
            string cmd = "";
            Add_IIS_Log("< " + request);
            int x_sec_kind = 0;
            // Three spaces are appended so that requests shorter than three characters do not make
            // Substring throw. A request starting "#~#" gets a Sec64 reply and one starting "#^#"
            // gets a Sec5000 reply; any other request gets plain text.
            if ((request + "   ").Substring(0, 3).Trim() == "#~#")
            {
                x_sec_kind = 1;
            }
            else if ((request + "   ").Substring(0, 3).Trim() == "#^#") {
                x_sec_kind = 2;
            }
            bool openCmd = false;
            string AddJ = "";
            string createTag = "";
            string r_footer = "";
            // The non-short-circuit & evaluates both operands. A request is rejected only when
            // remote mode is off and the connection is already open.
            if (RMT_State == 0 & isOpen)
            {
                AddJ = modFunc.Set_Json_Error(140, p_Glb.SysErrorLst[140]);

            }
            else
            {
                // The request passes through ReSec before parsing, whatever prefix was detected.
                jo.body = clsSecBase64.ReSec(request);
                cmd = jo.GetValue("cmd").ToLower();
                string key = jo.GetValue("key");
                createTag = jo.GetValue("tag");
                string acc_num = jo.GetValue("acc_num");
                int CCY = modFunc.FixVal(jo.GetValue("ccy"));
                // A missing or unparseable ccy gives 0 from FixVal and falls back to the
                // connection's default currency.
                if (CCY == 0) { CCY = Obrilio.System.DefCurrency; }
                long accId = 0;
                cStructer.Active active = new cStructer.Active();
                bool forceOpen = false;

                if (cmd == "open")
                {
                    forceOpen = true;
                    string db1 = jo.GetValue("db");
                    // openCmd later stops the order-check error from overwriting Open's result,
                    // because the branch below still runs Check_Order for an open command when the
                    // connection is up.
                    AddJ = Open(db1);
                    openCmd = true;

                }

                if (cmd == "ping")
                {
                    if (!isOpen)
                    {
                        Open();
                    }
                    forceOpen = true;
                    if (isOpen)
                    {
                        // The ping reply uses literal double quotes and is returned as is, with no
                        // footer, FinalResult or encoding applied.
                        AddJ = "\"result\" = \"pong\"";
                    }
                    else
                    {
                        AddJ = "\"result\" = \"no_ping\"";
                    }

                }


                // A login without a tag leaves AddJ empty, so the reply carries only the db field.
                // The session Login builds is kept in ActiveList, and tmpActive is not used
                // afterwards.
                if (cmd == "login")
                {
                    if (createTag != "")
                    {
                        if (!isOpen)
                        {
                            Open();
                        }
                        forceOpen = true;
                        string user_name = jo.GetValue("user_name");
                        cStructer.Active tmpActive = new cStructer.Active();
                        AddJ = Login(createTag, user_name, ref tmpActive);
                    }
                }
                else if (cmd != "ping" && isOpen)
                {
                    // This check consumes the tag by recording its order id, so it runs exactly
                    // once per request.
                    cStructer.Order_Details ord = Check_Order(createTag);
                    if (ord.Is_Valid)
                    {
                        // Reuses the session whose id equals key; otherwise GetAct logs in with
                        // the order already checked here.
                        active = GetAct(ord, key);
                        active.Order = createTag;
                     
                        try
                        {
                            // A failed account lookup leaves accId at 0 and the command still
                            // runs.
                            accId = Obrilio.Account.Get_Acc_Id(acc_num, CCY);

                         

                        }
                        catch (Exception ) { }
                        if (cmd == "account_info")
                        {
                            forceOpen = true;
                            AddJ = p_Glb.Account.Account_Info(active, accId);
                        }
                        if (cmd == "account_statement")
                        {
                            forceOpen = true;
                            DateTime sdt = modFunc.FixLDate(jo.GetValue("sdate"));
                            int page = modFunc.FixVal(jo.GetValue("page"));
                            int lang = modFunc.FixVal(jo.GetValue("lang"));
                            AddJ = p_Glb.Account.Account_Statement(active, accId, sdt, page, lang);
                        }
                        if (cmd == "get_sign")
                        {
                            forceOpen = true;
                            AddJ = p_Glb.Account.Get_Sign(active, accId, 20);
                        }

                        if (cmd == "add_kaid")
                        {
                            forceOpen = true;
                            AddJ = p_Glb.Transaction.Add_Kaid(active, jo.body);
                        }

                        if (cmd == "delete_kaid")
                        {
                            forceOpen = true;
                            int test = modFunc.FixVal(jo.GetValue("test"));
                            string token = modFunc.FixNull(jo.GetValue("token"));
                            AddJ = p_Glb.Transaction.DeleteKaid(active, token, test);
                        }

                        if (cmd == "releas_res")
                        {
                            forceOpen = true;
                            string res_toke = jo.GetValue("res_toke");
                            AddJ = p_Glb.Transaction.ReleaseRes(active, res_toke);
                        }

                        if (cmd == "run_sql")
                        {
                            forceOpen = true;
                            string sql = jo.GetValue("sql");
                            int page = modFunc.FixVal(jo.GetValue("page"));
                            AddJ = p_Glb.ObrilioFunc.RunSQL(active, sql, page);
                        }

                        if (cmd == "update_zajel")
                        {
                            forceOpen = true;
                            string mobile = jo.GetValue("mobile");
                            string zajel_id = jo.GetValue("zajel_id");
                            string zajel_attrib = jo.GetValue("zajel_attrib");
                            string email = jo.GetValue("email");
                            string fax = jo.GetValue("fax");
                            string telex = jo.GetValue("telex");
                            AddJ = p_Glb.Account.Update_Zajel(active, accId, mobile, zajel_id, zajel_attrib, email, fax, telex);
                        }

                        if (cmd == "update_iso_info")
                        {
                            forceOpen = true;
                            string card_num = jo.GetValue("Iso_Card_Num");
                            // Iso_Card_State counts as true for "1" or any casing of "true";
                            // anything else is false.
                            bool card_state = (jo.GetValue("Iso_Card_State") == "1" | jo.GetValue("Iso_Card_State").ToLower() == "true") ? true : false;
                            AddJ = p_Glb.Account.Update_Iso_info(active, accId, card_num, card_state);
                        }

                        if (cmd == "update_iso_group")
                        {
                            forceOpen = true;
                            string acc_list = jo.GetValue("acc_list");
                            int card_state = modFunc.FixVal(jo.GetValue("card_state"));
                            AddJ = p_Glb.Account.update_iso_group(active, acc_list, card_state);
                        }

                        if (cmd == "get_last_trans")
                        {
                            forceOpen = true;
                            int flag = modFunc.FixVal(jo.GetValue("flag"));
                            int count = modFunc.FixVal(jo.GetValue("count"));
                            int tr = modFunc.FixVal(jo.GetValue("tr"));
                            AddJ = p_Glb.Account.GetLast_Trans(active, accId, flag, count, tr);
                        }

                        if (cmd == "get_transacion_for_sms")
                        {
                            forceOpen = true;
                            // This command takes its account id from the accid field, not from the
                            // acc_num lookup above.
                            int accid = modFunc.FixVal(jo.GetValue("accid"));
                            long trnid = modFunc.FixLVal(jo.GetValue("tr"));
                            AddJ = p_Glb.Account.Get_Transacion_for_SMS(active, trnid, accid);
                        }

                        // not forceOpen Assign Exit
                        if (!forceOpen)
                        {
                            AddJ = modFunc.Set_Json_Error(152, p_Glb.SysErrorLst[152]);
                            r_footer = p_Glb.ObrilioFunc.FooterResult(active, true);
                        }
                        else
                        {
                            r_footer = p_Glb.ObrilioFunc.FooterResult(active, false);
                        }

                    }
                    else
                    if (!openCmd)
                    {
                        AddJ = modFunc.Set_Json_Error(ord.Error, ord.Error_Desc);
                    }
                }
                else if (cmd != "ping" && !openCmd)
                {
                    AddJ = modFunc.Set_Json_Error(141, p_Glb.SysErrorLst[141]);
                }
            }

            if (cmd != "ping")
            {
                // The log gets the compact form of the body before the footer and db field are
                // appended, so those are not logged.
                Add_IIS_Log("> " + modFunc.FinalResult(AddJ, shortText, true));
                AddJ += r_footer;
                AddJ += ",✓  ♪db♪ : ♪" + Obrilio_DB + "♪";
                AddJ = modFunc.FinalResult(AddJ, shortText);
                if (x_sec_kind == 1)
                {
                    AddJ = clsSecBase64.Sec64(AddJ);
                }
                else
                if (x_sec_kind == 2)
                {
                    AddJ = clsSecBase64.Sec5000(AddJ);
                }
            }
            return AddJ;
        }
        /// <summary>
        /// OverOrder defaults to a struct whose Is_Valid is false, so the tag is checked here
        /// unless GetAct passes an order it already checked. Checking again would fail with error
        /// 160, since the first check recorded the order. On success the new session is saved,
        /// added to ActiveList and returned through retAct; on failure retAct is left unchanged.
        /// </summary>
        private string Login(string Tag, string UserName, ref cStructer.Active retAct, cStructer.Order_Details OverOrder = new cStructer.Order_Details())
        {
            string r = "";
            cStructer.Order_Details ord;
            if (OverOrder.Is_Valid)
            {
                ord = OverOrder;
            }
            else
            {
                ord = Check_Order(Tag);
            }
            cStructer.Active Res = new cStructer.Active();
            if (ord.Is_Valid)
            {
                Res.Order = Tag;
                // Grouping by user and branch with the HAVING filter yields at most one row,
                // holding the match count and a stored name.
                System.Data.DataTable dt = Obrilio.Data.Fill_Table("SELECT COUNT(*)AS Cnt, MAX(Name) AS Nam FROM RMT_Users GROUP BY Us_Id,Br_Id HAVING(Us_Id=" + ord.UserId + ")AND(Br_Id=" + ord.Br_From + ")");
                int Cnt = 0;
                if (dt.Rows.Count > 0)
                {
                    Cnt = modFunc.FixVal(dt.Rows[0][0]);
                    if (dt.Rows[0][1] != System.DBNull.Value)
                    {
                        // The stored name is used only when the caller passed a blank user name; &
                        // evaluates both sides.
                        if (dt.Rows[0][1].ToString().Trim() != "" & UserName.Trim() == "")
                        {
                            UserName = dt.Rows[0][1].ToString().Trim();
                        }
                    }
                }
                // Updates the existing user row, or inserts a new active row, stamping LastLogin
                // with the current time.
                if (Cnt > 0)
                {
                    Obrilio.Data.ExecuteNonQuery($"UPDATE RMT_Users SET Name = N'{modFunc.SqlText(UserName)}',LastLogin = CONVERT(DATETIME, '{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}', 102)WHERE(Us_Id = {ord.UserId})AND(Br_Id = {ord.Br_From})");
                }
                else
                {
                    Obrilio.Data.ExecuteNonQuery($"INSERT INTO RMT_Users(Us_Id,Br_Id,Name,Active,LastLogin)VALUES({ord.UserId},{ord.Br_From},N'{modFunc.SqlText(UserName)}',1,CONVERT(DATETIME,'{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}',102))");
                }
                Res.UserId = ord.UserId;
                Res.BranchId = ord.Br_From;
                Res.UserName = UserName;
                // Each session gets its own connection to the same server and database. The
                // database name is passed by ref, so this call may change the shared field.
                Res.Obrilio = new MilaVio.Main(1);
                Res.Obrilio.System.OpenConnection(this.Obrilio_Server, ref this.Obrilio_DB, App_Id);
                Res.Is_HQ = ord.Is_HQ;
                // Branch and bank ids are left-padded with zeros and cut to their last three
                // characters, so 7 becomes "007" and 1234 becomes "234".
                string brn = "000" + Obrilio.System.Branch_Id.ToString().Trim();
                brn = brn.Substring(brn.Length - 3);
                string bnk = "000" + Obrilio.System.Bank_Id.ToString().Trim();
                bnk = bnk.Substring(bnk.Length - 3);
                string loginName = $"Msys{bnk}{brn}";
                string password = $"ps{brn}";
                if (Res.Obrilio.System.Login(loginName, password, loginName))
                {
                    Res.LastUse = System.DateTime.Now;
                    Res.Order = Tag;
                    Res.BusDate = ord.BusDate;
                    p_Glb.SaveUser(Res);
                    ActiveList.Add(Res);
                    retAct = Res;
                    r = modFunc.errTag;
                    r += $",✓  ♪bnk_name♪ : ♪{modFunc.STrim(Obrilio.System.Bank_Name)}♪,✓  ♪brn_name♪ : ♪{modFunc.STrim(Obrilio.System.Branch_Name)}♪,✓  ♪brn_type♪ : ♪{modFunc.STrim(Obrilio.System.Branch_Type)}♪,✓  ♪clr_zone♪ : {Obrilio.System.Branch_ClearanceZone},";
                    r += $"✓  ♪zjl_ver♪ : ♪{this.ZajelVer}♪,✓  ♪mzn_ver♪ : ♪{Obrilio.System.Version}♪,✓  ♪server♪ : ♪{this.Obrilio_Server}♪";
                    r += p_Glb.ObrilioFunc.FooterResult(Res, false);
                    
                }
                else
                {
                    r = modFunc.Set_Json_Error(151, p_Glb.SysErrorLst[151]);
                    r += p_Glb.ObrilioFunc.FooterResult(Res, true);
                }
            }
            else
            {
                // An invalid order clears the branch and HQ flag and returns the order's error; no
                // database row is touched.
                Res.Is_HQ = false;
                Res.BranchId = 0;
                r = modFunc.Set_Json_Error(ord.Error, ord.Error_Desc);
            }
            return r;
        }
        /// <summary>
        /// Only writes a log line; no connection or session is closed here.
        /// </summary>
        public void Dispose()
        {
            Add_IIS_Log($"Dispose.......");
        }
        /// <summary>
        /// Writes one row to Dordanor_Waseet_Log with all text values escaped for SQL literals. It
        /// returns false instead of throwing when the insert fails.
        /// </summary>
        private bool Add_Obrilio_Log(MilaVio.Main mzn, string func, string request, string keytok, string result, long Kaid, string AccNum1, string AccNum2, int CCy, int Flag, int userId)
        {
            bool r = true;
            try
            {
                string txt = "INSERT INTO Dordanor_Waseet_Log(wst_func,wst_request,wst_key_token,wst_result,wst_Kaid,wst_AcNum1,wst_AcNum2,wst_CCY,wst_Flag,wst_user)VALUES(N'{0}',N'{1}',N'{2}',N'{3}',{4},N'{5}',N'{6}',{7},{8},{9})";
                mzn.Data.ExecuteNonQuery(string.Format(txt, modFunc.SqlText(func), modFunc.SqlText(request), modFunc.SqlText(keytok), modFunc.SqlText(result), Kaid, modFunc.SqlText(AccNum1), modFunc.SqlText(AccNum2), CCy, Flag, userId));
            }
            catch (Exception ) { r = false; }
            return r;
        }
        /// <summary>
        /// Returns the account id stored in one of four columns of the active branch row: idx 1 is
        /// wallet in, 2 wallet out, 3 pay in and 4 pay out. Any other idx returns 0. With no
        /// matching row, the account numbers stay empty and are looked up as such with currency 0.
        /// </summary>
        private long intAccId(MilaVio.Main mzn, int brn, int idx)
        {
            long r = 0;
            string txt = "SELECT Br_WLT_Acc_In,Br_WLT_Acc_Out,Br_PAY_Acc_In,Br_PAY_Acc_Out FROM RMT_Branch WHERE Br_State=1 and Br_Id={0}";
            mzn.System.OpenAdvance("667788");
            System.Data.DataTable dt = mzn.Data.Fill_Table(string.Format(txt, brn));
            string wltIn = "";
            string wltOut = "";
            string payIn = "";
            string payOut = "";
            if (dt.Rows.Count > 0)
            {
                if (dt.Rows[0]["Br_WLT_Acc_In"] != System.DBNull.Value) wltIn = dt.Rows[0]["Br_WLT_Acc_In"].ToString().Trim();
                if (dt.Rows[0]["Br_WLT_Acc_Out"] != System.DBNull.Value) wltOut = dt.Rows[0]["Br_WLT_Acc_Out"].ToString().Trim();
                if (dt.Rows[0]["Br_PAY_Acc_In"] != System.DBNull.Value) payIn = dt.Rows[0]["Br_PAY_Acc_In"].ToString().Trim();
                if (dt.Rows[0]["Br_PAY_Acc_Out"] != System.DBNull.Value) payOut = dt.Rows[0]["Br_PAY_Acc_Out"].ToString().Trim();
            }
            if (idx == 1) r = mzn.Account.Get_Acc_Id(wltIn, 0);
            if (idx == 2) r = mzn.Account.Get_Acc_Id(wltOut, 0);
            if (idx == 3) r = mzn.Account.Get_Acc_Id(payIn, 0);
            if (idx == 4) r = mzn.Account.Get_Acc_Id(payOut, 0);
            return r;
        }
        /// <summary>
        /// Decodes a tag of ten '^'-separated fields. Field 9 must be the MD5 of fields 0 to 8
        /// joined by '^', compared without regard to case, and field 7 (the user name) must not be
        /// empty. The checks run in order and the first failure wins: signature or name (163),
        /// target branch (161), bank (162), then already used (160). On failure every id and flag
        /// is cleared, and Error shows the reason.
        /// </summary>
        private cStructer.Order_Details Check_Order(string Order, bool Force = false)
        {
            System.Data.DataTable dt = new System.Data.DataTable();
            // Ten carets are appended so the split always yields at least eleven elements, letting
            // tmp[9] be read even from a short or undecodable tag.
            string[] tmp = (clsSecBase64.ReSec(Order) + "^^^^^^^^^^").Split('^');
            cStructer.Order_Details Res = new cStructer.Order_Details();
            try
            {
                // The first six characters are read as two-digit year, month and day, with "20"
                // added in front. If parsing fails, BusDate keeps its default.
                Res.BusDate = System.Convert.ToDateTime("20" + tmp[0].Substring(0, 2) + "/" + tmp[0].Substring(2, 2) + "/" + tmp[0].Substring(4, 2));
            }
            catch (Exception ) { }
            try
            {
                Res.BankId = modFunc.FixVal(tmp[1]);
                Res.Br_From = modFunc.FixVal(tmp[2]);
                Res.Br_To = modFunc.FixVal(tmp[3]);
                Res.Is_HQ = modFunc.FixVal(tmp[4]) == 1;
                Res.App_Id = modFunc.FixVal(tmp[5]);
                Res.UserId = modFunc.FixVal(tmp[6]);
                Res.UserName = modFunc.FixNull(tmp[7]);
                Res.Order = tmp[8].Trim();
            }
            catch { }
            string s1 = tmp[9].Trim();
            string s2 = modFunc.MD5($"{tmp[0]}^{tmp[1]}^{tmp[2]}^{tmp[3]}^{tmp[4]}^{tmp[5]}^{tmp[6]}^{tmp[7]}^{tmp[8]}");
            Res.Is_Valid = s1.ToUpper() == s2.ToUpper();
            bool goEx = !Res.Is_Valid | tmp[7].Trim() == "";
            // With Force set, the three checks are skipped and control goes straight to the order
            // lookup. goEx keeps its value from the signature test, so an invalid tag is still
            // cleared at the end, but with no error code.
            if (goEx & !Force)
            {
                Res.Error = 163;
                Res.Error_Desc = p_Glb.SysErrorLst[163];
                goEx = true;
            }
            else
            if ((Res.Br_To != Obrilio.System.Branch_Id) & !Force)
            {
                Res.Error = 161;
                Res.Error_Desc = p_Glb.SysErrorLst[161];
                goEx = true;
            }
            else
            if ((Res.BankId != Obrilio.System.Bank_Id) & !Force)
            {
                Res.Error = 162;
                Res.Error_Desc = p_Glb.SysErrorLst[162];
                goEx = true;
            }
            else
            {
                try
                {
                    Obrilio.System.OpenAdvance("667788");
                    // An order id not yet in RMT_Orders is inserted, which consumes it. One
                    // already present means the tag was used before. Any database error is treated
                    // the same as a repeat.
                    dt = Obrilio.Data.Fill_Table($"SELECT * FROM RMT_Orders WHERE OrderId=N'{modFunc.SqlText(Res.Order)}'");
                    if (dt.Rows.Count == 0)
                    {
                        Obrilio.Data.ExecuteNonQuery($"INSERT INTO RMT_Orders(OrderId,OrdDate)VALUES(N'{modFunc.SqlText(Res.Order)}','{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}')");
                    }
                    else
                    {
                        goEx = true;
                        Res.Error = 160;
                        Res.Error_Desc = p_Glb.SysErrorLst[160];
                    }
                }
                catch (Exception )
                {
                    goEx = true;
                    Res.Error = 160;
                    Res.Error_Desc = p_Glb.SysErrorLst[160];
                }
            }

            // The fields are cleared so that callers cannot act on partly parsed data. BusDate,
            // UserName and the error fields are kept.
            if (goEx)
            {
                Res.UserId = 0;
                Res.BankId = 0;
                Res.Br_From = 0;
                Res.Br_To = 0;
                Res.Is_HQ = false;
                Res.App_Id = 0;
                Res.Order = "";
                Res.Is_Valid = false;

            }
            dt.Dispose();
            return Res;
        }
        public string Mzn_Server { get => Obrilio_Server; }
        public string Mzn_Database { get => Obrilio_DB; }
        /// <summary>
        /// Finds a session whose connection's session id equals Key; if none matches, it logs in
        /// with the order already checked. LastUse is refreshed either way, and BranchId is
        /// replaced with the current order's source branch, even for a reused session.
        /// </summary>
        private cStructer.Active GetAct(cStructer.Order_Details Ord, string Key)
        {
            cStructer.Active Result = new cStructer.Active();
            bool found = false;
            foreach (cStructer.Active act in this.ActiveList)
            {
                if (act.Obrilio.System.Session_Id == Key)
                {
                    Result = act;
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                Login("", "", ref Result, Ord);
            }
            Result.LastUse = DateTime.Now;
            Result.BranchId = Ord.Br_From;
            return Result;
        }
        /// <summary>
        /// Each registry value is read on its own, so a missing key or value leaves only that
        /// setting at its default. ShortText is on only for "1", Server is trimmed while Database
        /// is not, and a RowsCount below 1 becomes 50.
        /// </summary>
        private void init()
        {
            ZajelVer = GetType().Assembly.GetName().Version.ToString();
            try
            {
                shortText = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DORDANOR\ZajelServer", false).GetValue("ShortText", "").ToString().Trim() == "1";
            }
            catch (Exception ) { }
            try
            {
                Obrilio_Server = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DORDANOR\ZajelServer", false).GetValue("Server").ToString().Trim();
            }
            catch (Exception ) { }
            try
            {
                Obrilio_DB = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DORDANOR\ZajelServer", false).GetValue("Database").ToString();
            }
            catch (Exception ) { }
            try
            {
                modFunc.RowsCount = modFunc.FixVal(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DORDANOR\ZajelServer", false).GetValue("RowsCount"));
            }
            catch (Exception ) { }
            if (modFunc.RowsCount < 1) modFunc.RowsCount = 50;
        }
        /// <summary>
        /// Creates and alters the order and user tables; the results of these statements are not
        /// checked.
        /// </summary>
        private void RunOnce()
        {
            Obrilio.System.OpenAdvance("667788");
            Obrilio.Data.ExecuteNonQuery("CREATE TABLE RMT_Orders(Id bigint IDENTITY(1, 1) NOT NULL, OrderId nvarchar(50) NULL) ;");
            Obrilio.Data.ExecuteNonQuery("ALTER TABLE RMT_Orders ALTER COLUMN OrderId nvarchar(Max);");
            Obrilio.Data.ExecuteNonQuery("ALTER TABLE RMT_Orders Add OrdDate smalldatetime;");
            Obrilio.Data.ExecuteNonQuery("CREATE TABLE RMT_Users(id bigint IDENTITY(1, 1) NOT NULL, Us_Id int NULL, Br_Id int NULL, Name nvarchar(50) NULL, Active tinyint NULL, Int_Perm tinyint NULL, Us_Perm nvarchar(50) NULL);");
            Obrilio.Data.ExecuteNonQuery("ALTER TABLE RMT_Users Add LastLogin datetime;");
        }
        /// <summary>
        /// Writes nothing until a database name is known. The file name uses the database name up
        /// to its first underscore: "Main_01" gives "Main" and "Main" stays "Main", because an
        /// underscore is appended first. A new file is used for each day. Only the formatting and
        /// write are inside the try, so an error while opening the file reaches the caller.
        /// </summary>
        public void Add_IIS_Log(string text)
        {
            if (Obrilio_DB != "")
            {
                string _mzn_Db = Obrilio_DB + "_";
                _mzn_Db = _mzn_Db.Substring(0, _mzn_Db.IndexOf('_'));
                using (System.IO.StreamWriter w = new System.IO.FileInfo(GetLogFolder() + @"\" + _mzn_Db + "_Log" + DateTime.Now.ToString("yyyyMMdd") + ".log").AppendText())
                {
                    try
                    {

                        // Line breaks are removed so that each entry takes one line in the file.
                        string txt = text.Replace("\r", "");
                        txt = txt.Replace("\n", "");
                        string txt1 = (DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss ") + txt.Trim());
                        w.WriteLine(txt1);
                    }
                    catch (Exception ) { }
                }
            }
        }
        /// <summary>
        /// The path is returned even if creating the folders fails; each folder level is created
        /// separately and errors are ignored.
        /// </summary>
        private string GetLogFolder()
        {
            string path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
            path += @"\ECS\Zajel_Rest";
            if (!System.IO.Directory.Exists(path))
            {
                string pathDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
                pathDir += @"\ECS";
                try { System.IO.Directory.CreateDirectory(pathDir); } catch { }
                pathDir += @"\Zajel_Rest";
                try { System.IO.Directory.CreateDirectory(pathDir); } catch { }
            }
            return path;
        }
    }
}
