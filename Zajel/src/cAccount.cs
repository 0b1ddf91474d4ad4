/*
 * Serves data for one account as text built from key/value fragments with ♪ and ✓ marker
 * characters: account details, a paged statement, a signature image, recent transactions and an
 * SMS transaction feed, plus updates of contact and card fields. Get_AccInfo collects one record
 * into structAcc from a joined query and several Obrilio account calls. fill_Acc_Info turns that
 * record into text, which Account_Info returns and page one of Account_Statement uses as its
 * header. Success text starts with modFunc.errTag; failures come from modFunc.Set_Json_Error with
 * a code and its message from the shared cGlobal.SysErrorLst. Each method except CompressWH takes
 * an Active context whose Obrilio object does the data access.
 */
using System;
using System.Data;
using MilaVio;
using System.Drawing.Imaging;
using System.Drawing;
using System.IO;
using static Zajel.cStructer;

namespace Zajel
{
    internal class cAccount
    {

        /// <summary>
        /// Shared cGlobal, the source of SysErrorLst messages and of ObrilioFunc, which runs the
        /// account checks.
        /// </summary>
        private cGlobal p_Glb;
        /// <summary>
        /// cGlobal builds this instance in its own constructor and passes itself in.
        /// </summary>
        public cAccount(cGlobal g)
        {
            p_Glb = g;

        }
        /// <summary>
        /// Returns a structAcc whose acc_id equals Acc_Id only on full success, and callers test
        /// that. If CheckAcc fails, its error is copied and no query runs, so acc_id stays 0. If
        /// the query finds no row, the default record comes back with acc_id 0 and ErrNum 0. Any
        /// exception inside the try sets acc_id 0 and error 150. Only the first returned row is
        /// read.
        /// </summary>
        private structAcc Get_AccInfo(cStructer.Active Act, Int64 Acc_Id)
        {
            structAcc reVal = new structAcc();
            cStructer.AccountChek AccChek = p_Glb.ObrilioFunc.CheckAcc(Act, Acc_Id);
            if (AccChek.Error == 0)
            {
                // The LEFT OUTER JOINs keep the master row when a lookup row such as the Latin
                // name or a type description is missing; those columns come back as DBNull. Only
                // confirmed accounts (Ma_ConfAcc = 1) match. Acc_Id is formatted into the {0}
                // placeholder.
                string Sql = " SELECT " +
                            " Ma_AcNum,Ma_Name,MN_LatinName,Ma_Ccy,Cc_Desc,CCY_Short,CCY_Desc" +
                            ",CT_Desc,At_Desc,Ma_AcState,Ma_ConfAcc,Ma_AccType,Ma_CustType" +
                            ",Ma_CustClass,Ma_Mobile,MA_National_Id,Ma_Tel1,Ma_Tel2,Ma_Email" +
                            ",Ma_AcOpenDate,Ma_StateDate,Ma_Sc13,MA_SC34,Ma_BDate,Ma_Fax" +
                            ",Ma_Sc16,MA_Zajel_Id,MA_Zajel_Pass,MA_Zajel_Code,MA_Zajel_Attrib" +
                            ",Ma_Addr1,Ma_Nat,MA_ISO_Card_Num,MA_ISO_Card_state" +
                            " FROM " +
                            " ECS_Master" +
                            " LEFT OUTER JOIN ECS_Master_Names ON Ma_AccId = MN_Acc_Id" +
                            " LEFT OUTER JOIN ECS_Master_SC ON Ma_AccId = MS_AccId" +
                            " LEFT OUTER JOIN ECS_CustClass ON Ma_CustClass = Cc_Id" +
                            " LEFT OUTER JOIN ECS_Currency ON Ma_Ccy = CCY_Id" +
                            " LEFT OUTER JOIN ECS_CustType ON Ma_CustType = CT_Id" +
                            " LEFT OUTER JOIN ECS_AccountType ON Ma_AccType = At_Id" +
                            " WHERE" +
                            "(Ma_ConfAcc = 1)AND(Ma_AccId = {0})";
                try
                {
                    Act.Obrilio.System.OpenAdvance("ADVANCE_PASSWORD_PLACEHOLDER");
                    DataTable T = Act.Obrilio.Data.Fill_Table(string.Format(Sql, Acc_Id));
                    if (T.Rows.Count > 0)
                    {
                        reVal.acc_id = Acc_Id;
                        reVal.acc_num = modFunc.FixNull(T.Rows[0]["MA_AcNum"].ToString());
                        reVal.ccy = modFunc.FixVal(T.Rows[0]["Ma_Ccy"]);
                        reVal.ccy_desc = modFunc.FixNull(T.Rows[0]["CCY_Desc"].ToString());
                        reVal.ccy_short = modFunc.FixNull(T.Rows[0]["CCY_Short"]);
                        reVal.acc_name = modFunc.FixNull(T.Rows[0]["Ma_Name"].ToString());
                        reVal.acc_lname = modFunc.FixNull(T.Rows[0]["MN_LatinName"].ToString());
                        reVal.acc_type_desc = modFunc.FixNull(T.Rows[0]["At_Desc"].ToString());
                        reVal.cust_type_desc = modFunc.FixNull(T.Rows[0]["CT_Desc"].ToString());
                        reVal.cust_class_desc = modFunc.FixNull(T.Rows[0]["Cc_Desc"].ToString());
                        reVal.acc_type = modFunc.FixVal(T.Rows[0]["Ma_AccType"].ToString());
                        reVal.cust_type = modFunc.FixVal(T.Rows[0]["Ma_CustType"]);
                        reVal.cust_class = modFunc.FixVal(T.Rows[0]["Ma_CustClass"]);
                        reVal.state = modFunc.FixVal(T.Rows[0]["Ma_AcState"]);
                        // Each date defaults to "1900/01/01" and is replaced only when
                        // modFunc.CheckDate accepts the stored value; accepted values are
                        // reformatted as yyyy/MM/dd.
                        reVal.open_date = "1900/01/01";
                        if (modFunc.CheckDate(modFunc.FixNull(T.Rows[0]["Ma_AcOpenDate"])))
                        {
                            reVal.open_date = Convert.ToDateTime(modFunc.FixNull(T.Rows[0]["Ma_AcOpenDate"])).ToString("yyyy/MM/dd");
                        }
                        reVal.state_date = "1900/01/01";
                        if (modFunc.CheckDate(modFunc.FixNull(T.Rows[0]["Ma_StateDate"])))
                        {
                            reVal.state_date = Convert.ToDateTime(modFunc.FixNull(T.Rows[0]["Ma_StateDate"])).ToString("yyyy/MM/dd");
                        }
                        reVal.birth_date = "1900/01/01";
                        if (modFunc.CheckDate(modFunc.FixNull(T.Rows[0]["Ma_BDate"])))
                        {
                            reVal.birth_date = Convert.ToDateTime(modFunc.FixNull(T.Rows[0]["Ma_BDate"])).ToString("yyyy/MM/dd");
                        }
                        reVal.nationality_num = modFunc.FixNull(T.Rows[0]["MA_National_Id"].ToString());
                        reVal.nat_id = modFunc.FixVal(T.Rows[0]["MA_Nat"].ToString());
                        reVal.zero_clearance = modFunc.FixVal(T.Rows[0]["Ma_Sc13"].ToString());
                        reVal.gender = modFunc.FixVal(T.Rows[0]["Ma_Sc34"].ToString());
                        reVal.mobile = modFunc.FixNull(T.Rows[0]["Ma_Mobile"].ToString());
                        // Tel1 and Tel2 are not stored in the record; they are only fallbacks for
                        // an empty mobile number below.
                        string Tel1 = modFunc.FixNull(T.Rows[0]["Ma_Tel1"].ToString());
                        string Tel2 = modFunc.FixNull(T.Rows[0]["Ma_Tel2"].ToString());
                        reVal.fax = modFunc.FixNull(T.Rows[0]["Ma_Fax"].ToString());
                        reVal.SC16 = modFunc.FixVal(T.Rows[0]["Ma_Sc16"].ToString());
                        reVal.email = modFunc.FixNull(T.Rows[0]["Ma_Email"].ToString());
                        reVal.zajel_id = modFunc.FixNull(T.Rows[0]["MA_Zajel_Id"].ToString());
                        reVal.zajel_pass = modFunc.FixNull(T.Rows[0]["MA_Zajel_Pass"].ToString());
                        reVal.zajel_attrib = modFunc.FixNull(T.Rows[0]["MA_Zajel_Attrib"].ToString());

                        // Tel1 fills an empty mobile first. Tel2 is used only when both mobile and
                        // Tel1 are empty: mobile "" and Tel1 "" with Tel2 "5" gives mobile "5".
                        if (reVal.mobile == "" & Tel1 != "") { reVal.mobile = Tel1; }
                        if (reVal.mobile == "" & Tel2 != "") { reVal.mobile = Tel2; }

                        // Currency format and power are looked up from the currency id read above,
                        // so they describe the account's own currency.
                        reVal.ccy_format = Act.Obrilio.Currency.Get_Format(reVal.ccy);
                        reVal.ccy_power = Act.Obrilio.Currency.Get_Power(reVal.ccy);
                        reVal.pic_id = Act.Obrilio.Account.Get_Signature_Id(Acc_Id);
                        reVal.iban = Act.Obrilio.Account.IBAN(Acc_Id);
                        // Balance, facility and reserve all come from one Get_BalanceDetailed
                        // call; clearance and notes count are separate calls.
                        clsStructer.Balances ObrilioBalance = Act.Obrilio.Account.Get_BalanceDetailed(Acc_Id, 0);
                        reVal.balance = ObrilioBalance.Balance;
                        reVal.faci = ObrilioBalance.Faci;
                        reVal.reserve = ObrilioBalance.Resirve;
                        reVal.clearans = Act.Obrilio.Clearans.GetClearanceSum(Acc_Id);
                        reVal.notes_count = Act.Obrilio.Account.Get_Nots_Count(Acc_Id);
                        // ErrNum and ErrDesc are set explicitly only on this success path.
                        reVal.ErrNum = 0;
                        reVal.ErrDesc = "";
                        reVal.ISO_Card_Num = modFunc.FixNull(T.Rows[0]["MA_ISO_Card_Num"].ToString());
                        // The card state is true only when the stored value is exactly 1; null or
                        // any other value gives false.
                        reVal.ISO_Card_State = modFunc.FixLVal(T.Rows[0]["MA_ISO_Card_state"]) == 1;


                    }

                }
                catch (Exception)
                {
                    // Zeroing acc_id discards the fields already filled, so fill_Acc_Info treats
                    // the record as failed.
                    reVal.acc_id = 0;
                    reVal.ErrNum = 150;
                    reVal.ErrDesc = p_Glb.SysErrorLst[150];
                }

            }
            else
            {
                reVal.ErrNum = AccChek.Error;
                reVal.ErrDesc = AccChek.ErrDesc;
            }

            return reVal;
        }

        /// <summary>
        /// Returns the account's signature as base64 image text plus acc_num, or error 194. Work
        /// happens only when the account has a signature id above zero. The signature is saved to a
        /// temp file and shrunk to 640 pixels wide when wider. It is then passed through
        /// modFunc.CompressImage with 50 and encoded. The temp files are deleted on every path.
        /// </summary>
        internal string Get_Sign(cStructer.Active Act, long Acc_Id, int rate = 20)
        {
            string reVal = "";
            int Err = 0;
            string Acc_Num = Act.Obrilio.Account.Get_Acc_Num(Acc_Id);
            // Temp paths are keyed by the account id: the fetched original, the compressed output
            // (_c) and the resized copy (_c2).
            string FileName = Path.GetTempPath() + Acc_Id.ToString().Trim() + ".jpg";
            string FileNameC = Path.GetTempPath() + Acc_Id.ToString().Trim() + "_c.jpg";
            string FileNameC2 = Path.GetTempPath() + Acc_Id.ToString().Trim() + "_c2.jpg";
            if (Act.Obrilio.Account.Get_Signature_Id(Acc_Id) > 0)
            {
                // Leftovers from an earlier call are removed first, so the image read next is the
                // one just fetched. Delete failures are ignored.
                try { File.Delete(FileName); } catch (Exception) { }
                try { File.Delete(FileNameC); } catch (Exception) { }
                try { File.Delete(FileNameC2); } catch (Exception) { }
                try
                {
                    Act.Obrilio.Account.Get_Signature(Acc_Id, FileName);
                    // The using block disposes the source image, releasing its file handle before
                    // the file is compressed or deleted later.
                    using (Image ItemImg2 = Image.FromFile(FileName))
                    {
                        if (ItemImg2.Width > 640)
                        {
                            double _w = 640;
                            // Height keeps the aspect ratio: a 1280×400 signature becomes 640×200.
                            double _h = (modFunc.FixDval(ItemImg2.Height) / modFunc.FixDval(ItemImg2.Width) * _w);
                            Bitmap image = new Bitmap(ItemImg2, new System.Drawing.Size(modFunc.FixVal(_w), modFunc.FixVal(_h)));
                            image.Save(FileNameC2, ImageFormat.Png);
                            image.Dispose();
                        }
                        else
                        {
                            // For images 640 pixels wide or narrower, the resized path points at
                            // the original, so compression reads the fetched file directly.
                            FileNameC2 = FileName;
                        }
                    }
                }
                catch (Exception)
                {
                    // Any failure while fetching, loading, resizing or saving maps to error 194,
                    // the same code as an account with no signature.
                    Err = 194;
                }

                if (Err == 0)
                {
                    modFunc.CompressImage(FileNameC2, FileNameC, 50);
                    string ImageStr = Convert.ToBase64String(File.ReadAllBytes(FileNameC));
                    reVal = modFunc.errTag;
                    // The base64 text is placed inside the sign value and followed by the account
                    // number fetched at the start.
                    reVal += string.Format(",✓♪sign♪: ♪" + ImageStr + "♪,✓ ♪acc_num♪ : ♪{0}♪", Acc_Num);
                    try { File.Delete(FileName); } catch (Exception) { }
                    try { File.Delete(FileNameC); } catch (Exception) { }
                    try { File.Delete(FileNameC2); } catch (Exception) { }
                }
                else
                {
                    reVal = modFunc.Set_Json_Error(194, p_Glb.SysErrorLst[194]);
                }
            }
            else
            {
                reVal = modFunc.Set_Json_Error(194, p_Glb.SysErrorLst[194]);
            }
            // This cleanup also runs on error paths, so a failed call leaves no fetched or
            // compressed file behind.
            try { File.Delete(FileName); } catch (Exception) { }
            try { File.Delete(FileNameC); } catch (Exception) { }
            return reVal;
        }
        /// <summary>
        /// fill_Acc_Info returns "" on any failure. The result is then replaced by an error built
        /// from the code and text that Get_AccInfo left in the out values.
        /// </summary>
        internal string Account_Info(cStructer.Active Act, Int64 Acc_Id)
        {
            Int64 retErr = 0;
            string retErrDesc = "";
            string reVal = fill_Acc_Info(Act, Acc_Id, out retErr, out retErrDesc);
            if (reVal == "")
            {
                reVal = modFunc.Set_Json_Error(retErr, retErrDesc);
            }

            return reVal;
        }

        /// <summary>
        /// Returns one page of account history from sDate, after CheckAcc passes. lang == 1 sets
        /// the Get_History flag. Page is raised to 1 when below 1 and lowered to the last page when
        /// above it. Page 1 carries the full account details as its header; later pages carry only
        /// errTag. Paging fields and the row array follow the header.
        /// </summary>
        internal string Account_Statement(cStructer.Active Act, Int64 Acc_Id, DateTime sDate, int Page = 1, int lang = 0)
        {
            string retVal = "";
            cStructer.AccountChek AccChek = p_Glb.ObrilioFunc.CheckAcc(Act, Acc_Id);
            if (AccChek.Error == 0)
            {
                string Acc_Num = Act.Obrilio.Account.Get_Acc_Num(Acc_Id);
                string CCY_Name = Act.Obrilio.Account.Get_CCY_Details(Acc_Id).Name;
                string CCY_Format = Act.Obrilio.Account.Get_CCY_Details(Acc_Id).Format;
                DataTable TReport = Act.Obrilio.Account.Get_History(Acc_Id, sDate, new DateTime(), (lang == 1), 0, true, true, false);

                if (Page < 1) { Page = 1; }
                int Pcount = 0;
                int tCount = TReport.Rows.Count;
                long PageRows = 0;

                if (tCount > 0)
                {
                    // The page count rounds up. With RowsCount 20 and 45 rows, Pcount is 2, and
                    // 2*20 < 45 makes it 3. Page 5 is clamped to 3, so S = 40 and F = 60 is cut to
                    // 45, giving rows 40 to 44. When there are no rows, Pcount stays 0 and Page
                    // keeps its value.
                    Pcount = tCount / modFunc.RowsCount;
                    if (Pcount * modFunc.RowsCount < tCount) { Pcount++; }
                    if (Page > Pcount) { Page = Pcount; }

                    int S = (Page - 1) * modFunc.RowsCount;
                    int F = S + modFunc.RowsCount;
                    if (F > tCount) { F = tCount; }
                    if (S <= tCount)
                    {
                        for (int i = S; i < F; i++)
                        {
                            var TR_Id = "";
                            if (TReport.Rows[i][(int)TRANSACTION_COL.TR_ID] != DBNull.Value) { TR_Id = TReport.Rows[i][(int)TRANSACTION_COL.TR_ID].ToString().Trim(); }
                            if (TR_Id == "0") { TR_Id = ""; }
                            var Tr_DateString = "";
                            if (TReport.Rows[i][(int)TRANSACTION_COL.TR_DATE_STR] != DBNull.Value) { Tr_DateString = TReport.Rows[i][(int)TRANSACTION_COL.TR_DATE_STR].ToString().Trim(); }
                            var Ref = "";
                            if (TReport.Rows[i][(int)TRANSACTION_COL.REFERANCE] != DBNull.Value) { Ref = TReport.Rows[i][(int)TRANSACTION_COL.REFERANCE].ToString().Trim(); }

                            var narration = "";
                            if (TReport.Rows[i][(int)TRANSACTION_COL.NARRAT] != DBNull.Value) { narration = TReport.Rows[i][(int)TRANSACTION_COL.NARRAT].ToString(); }

                            var UsNarration = "";
                            if (TReport.Rows[i][(int)TRANSACTION_COL.US_NARRAT] != DBNull.Value) { UsNarration = TReport.Rows[i][(int)TRANSACTION_COL.US_NARRAT].ToString(); }

                            // The user narration is prefixed as "user - narration" only when it is
                            // non-empty and differs. Otherwise the plain narration is used alone.
                            if (UsNarration != "" & narration != UsNarration)
                            {
                                narration = UsNarration + " - " + narration;
                            }
                            double In = 0;
                            if (TReport.Rows[i][(int)TRANSACTION_COL.MVM_AMOUNT] != DBNull.Value) { In = modFunc.FixDval(TReport.Rows[i][(int)TRANSACTION_COL.MVM_AMOUNT]); }
                            double Out = 0;
                            if (TReport.Rows[i][(int)TRANSACTION_COL.MVM_OUT_AMOUNT] != DBNull.Value) { Out = modFunc.FixDval(TReport.Rows[i][(int)TRANSACTION_COL.MVM_OUT_AMOUNT]); }
                            // The out amount is used as is whenever it is non-zero. Only when it
                            // is 0 does the in amount appear, negated: in 100 and out 0 gives
                            // -100, while out 50 gives 50 whatever the in value.
                            double amount = Out;
                            if (Out == 0) { amount = In * -1; }
                            if (TR_Id == "") { TR_Id = "0"; }
                            string Option = string.Format(
                                            "  ✓  ♪tr♪ : {0},✓  ♪date♪ : ♪{1}♪,✓  ♪code♪ : {2},✓  ♪desc♪ : ♪{3}♪,✓  ♪amount♪ : {4}✓"
                                            , TR_Id, Tr_DateString, Ref, narration, amount);

                            retVal += "{" + Option + "},✓";
                            PageRows += 1;
                        }
                    }
                }
                // Strips the ",✓" separator left after the last row, so the array ends without a
                // trailing separator.
                if (retVal != "" && retVal.Substring(retVal.Length - 2) == ",✓")
                {
                    retVal = retVal.Substring(0, retVal.Length - 2);
                }

                String head = "";
                if (Page == 1)
                {
                    Int64 ErrNum = 0;
                    String ErrDesc = "";
                    head = fill_Acc_Info(Act, Acc_Id, out ErrNum, out ErrDesc);
                }
                else
                {
                    head = modFunc.errTag;
                }
                // total_rows is the full history count and page_rows counts only rows emitted on
                // this page. In the 45-row example, page 3 reports 5 and 45.
                head += string.Format(",✓ ♪page♪ : {0},✓  ♪page_rows♪ : {1},✓  ♪total_rows♪ : {2},✓  ♪total_pages♪ : {3},✓", Page, PageRows, tCount, Pcount);
                retVal = head + "  ♪data♪ : [ ✓" + retVal + " ]";

            }
            else
            {
                retVal = modFunc.Set_Json_Error(AccChek.Error, AccChek.ErrDesc);

            }
            return retVal;
        }
        /// <summary>
        /// Resizes an image wider than 640 pixels to width 640, keeping the aspect ratio. It points
        /// the caller's reference at the resized bitmap and saves it as PNG to compress_File2.
        /// Narrower images are left as they are and nothing is written.
        /// </summary>
        private void CompressWH(ref Image img, string compress_File2)
        {
            if (img.Width > 640)
            {
                double _w = 640;
                double _h = (modFunc.FixDval(img.Height) / modFunc.FixDval(img.Width) * _w);
                Bitmap image = new Bitmap(img, new System.Drawing.Size(modFunc.FixVal(_w), modFunc.FixVal(_h)));
                img = image;
                img.Save(compress_File2, ImageFormat.Png);
                image.Dispose();
            }
        }

        /// <summary>
        /// Builds the account-details text, or "" unless Get_AccInfo returned the requested id. An
        /// Acc_Id of 0 therefore always yields "". The error code and text are copied to the out
        /// values in every case, and are 0 and "" on success. Fields are appended in a fixed order,
        /// each ending with a comma except the last, SC16.
        /// </summary>
        private string fill_Acc_Info(cStructer.Active Act, Int64 Acc_Id, out Int64 ErrNum, out string ErrDesc)
        {
            string reVal = "";
            structAcc a = Get_AccInfo(Act, Acc_Id);
            ErrNum = a.ErrNum;
            ErrDesc = a.ErrDesc;
            if (a.acc_id == Acc_Id & Acc_Id != 0)
            {
                reVal = modFunc.errTag;
                reVal += string.Format(",✓♪acc_name♪ : ♪{0}♪,", a.acc_name);
                reVal += string.Format("✓♪acc_lname♪ : ♪{0}♪,", a.acc_lname);
                reVal += string.Format("✓♪acc_id♪ : {0},", a.acc_id);
                reVal += string.Format("✓♪acc_num♪ : ♪{0}♪,", a.acc_num);
                reVal += string.Format("✓♪iban♪ : ♪{0}♪,", a.iban);
                reVal += string.Format("✓♪nationality_num♪ : ♪{0}♪,", a.nationality_num);
                reVal += string.Format("✓♪ccy♪ : {0},", a.ccy);
                reVal += string.Format("✓♪ccy_desc♪ : ♪{0}♪,", a.ccy_desc);
                reVal += string.Format("✓♪ccy_power♪ : {0},", a.ccy_power);
                reVal += string.Format("✓♪ccy_format♪ : ♪{0}♪,", a.ccy_format);
                reVal += string.Format("✓♪ccy_short♪ : ♪{0}♪,", a.ccy_short);
                // Type, customer type and class print the numeric id and its description joined by
                // "-": id 3 with description "Current" gives "3-Current".
                reVal += string.Format("✓♪acc_type♪ : ♪{0}♪,", a.acc_type + "-" + a.acc_type_desc);
                reVal += string.Format("✓♪cust_type♪ : ♪{0}♪,", a.cust_type + "-" + a.cust_type_desc);
                reVal += string.Format("✓♪cust_class♪ : ♪{0}♪,", a.cust_class + "-" + a.cust_class_desc);
                reVal += string.Format("✓♪acc_state♪ : {0},", a.state);
                reVal += string.Format("✓♪balance♪ : {0},", a.balance);
                reVal += string.Format("✓♪faci♪ : {0},", a.faci);
                reVal += string.Format("✓♪reserve♪ : {0},", a.reserve);
                reVal += string.Format("✓♪clearans♪ : {0},", a.clearans);
                reVal += string.Format("✓♪zero_clearance♪ : {0},", a.zero_clearance);
                reVal += string.Format("✓♪birth_date♪ : ♪{0}♪,", a.birth_date);
                reVal += string.Format("✓♪gender♪ : ♪{0}♪,", a.gender);
                reVal += string.Format("✓♪nat_id♪ : ♪{0}♪,", a.nat_id);
                reVal += string.Format("✓♪open_date♪ : ♪{0}♪,", a.open_date);
                reVal += string.Format("✓♪state_date♪ : ♪{0}♪,", a.state_date);
                reVal += string.Format("✓♪pic_id♪ : {0},", a.pic_id);
                reVal += string.Format("✓♪notes_count♪ : {0},", a.notes_count);
                reVal += string.Format("✓♪mobile♪ : ♪{0}♪,", a.mobile);
                reVal += string.Format("✓♪email♪ : ♪{0}♪,", a.email);
                reVal += string.Format("✓♪fax♪ : ♪{0}♪,", a.fax);
                reVal += string.Format("✓♪zajel_id♪ : ♪{0}♪,", a.zajel_id);
                reVal += string.Format("✓♪zajel_pass♪ : ♪{0}♪,", a.zajel_pass);
                reVal += string.Format("✓♪zajel_attrib♪ : ♪{0}♪,", a.zajel_attrib);
                reVal += string.Format("✓♪Iso_Card_Num♪ : ♪{0}♪,", a.ISO_Card_Num);
                // A bool formats as "True" or "False" in this text.
                reVal += string.Format("✓♪Iso_Card_state♪ : ♪{0}♪,", a.ISO_Card_State);
                reVal += string.Format("✓♪SC16♪ : {0}", a.SC16);
            }
            return reVal;
        }
        /// <summary>
        /// An Acc_Id of 0 returns error 190 without calling the update. Otherwise the contact and
        /// Zajel fields are passed unchanged to Zajel.UpdateData, and any exception becomes error
        /// 200. No CheckAcc runs here.
        /// </summary>
        public string Update_Zajel(cStructer.Active Act, Int64 Acc_Id, string Mobile, string Zajel_Id, string Zajel_Attrib
                                      , string Email, string Fax, string Telex)
        {
            string reVal = "";
            try
            {
                if (Acc_Id == 0)
                {
                    reVal = modFunc.Set_Json_Error(190, p_Glb.SysErrorLst[190]);

                }
                else
                {
                    Act.Obrilio.Account.Zajel.UpdateData(Acc_Id, Mobile, Zajel_Id, Zajel_Attrib
                                      , Email, Fax, Telex);
                    reVal = modFunc.errTag;

                }
            }
            catch (Exception)
            {
                reVal = modFunc.Set_Json_Error(200, p_Glb.SysErrorLst[200]);
            }
            return reVal;

        }

        /// <summary>
        /// Same pattern as Update_Zajel for the card number and state: error 190 for id 0, errTag
        /// after the update, error 200 on exception.
        /// </summary>
        public string Update_Iso_info(cStructer.Active Act, Int64 Acc_Id, string CardNum, bool state)
        {
            string reVal = "";
            try
            {
                if (Acc_Id == 0)
                {
                    reVal = modFunc.Set_Json_Error(190, p_Glb.SysErrorLst[190]);

                }
                else
                {
                    Act.Obrilio.ISO.UpdateData(Acc_Id, CardNum, state);
                    reVal = modFunc.errTag;

                }
            }
            catch (Exception)
            {
                reVal = modFunc.Set_Json_Error(200, p_Glb.SysErrorLst[200]);
            }
            return reVal;

        }

        /// <summary>
        /// AccList is passed unchanged to UpdateGroupData. An empty list gives 190. Both a false
        /// result and an exception give 200.
        /// </summary>
        public string update_iso_group(cStructer.Active Act, string AccList, int State)
        {
            string reVal = "";
            try
            {
                if (AccList == "")
                {
                    reVal = modFunc.Set_Json_Error(190, p_Glb.SysErrorLst[190]);

                }
                else
                {
                    if (Act.Obrilio.ISO.UpdateGroupData(AccList, State)) reVal = modFunc.errTag;
                    else reVal = modFunc.Set_Json_Error(200, p_Glb.SysErrorLst[200]);

                }
            }
            catch (Exception)
            {
                reVal = modFunc.Set_Json_Error(200, p_Glb.SysErrorLst[200]);
            }
            return reVal;

        }

        /// <summary>
        /// Count is capped at 50 before the call; values below 50, including zero or negative ones,
        /// pass through as is. Records come back joined by '|' with '^'-separated date, amount and
        /// sign. Records with a zero amount are skipped and not counted, so total_rows reports only
        /// the emitted entries. Any failure gives error 150.
        /// </summary>
        public string GetLast_Trans(cStructer.Active Act, Int64 Acc_Id
                                      , int Flag = 0, int Count = 3, int Tr_Code = 0)
        {
            string reVal = "";
            string Opt = "";
            string[] Dr = new string[0];
            if (Count > 50)
            {
                Count = 50;
            }
            try
            {
                if (Acc_Id == 0)
                {
                    reVal = modFunc.Set_Json_Error(190, p_Glb.SysErrorLst[190]);

                }
                else
                {
                    int c = 0;
                    Dr = Act.Obrilio.Account.Zajel.GetLast_Trans(Acc_Id, Flag, Count, Tr_Code).Split('|');
                    for (int i = 0; i < Dr.Length; i++)
                    {
                        string subOpt = "";
                        // Appending "^^" ensures fields[1] and fields[2] exist even for a short
                        // record. "X" splits into "X", "" and "" and is then skipped as a zero
                        // amount.
                        string[] fields = (Dr[i] + "^^").Split('^');
                        string tr_date = fields[0];
                        double amount = modFunc.FixDval(fields[1]);
                        string dc = fields[2];
                        if (amount != 0)
                        {
                            // The amount keeps its original text and gains a leading "-" only when
                            // the sign field is "-": "D^12.5^-" emits amount -12.5.
                            string am = fields[1];
                            if (dc == "-")
                            {
                                am = "-" + am;
                            }

                            c++;
                            subOpt += "✓" + "{" + string.Format("✓♪date♪ : ♪{0}♪,", tr_date);
                            subOpt += string.Format("✓♪amount♪ : {0}✓", am) + "},";
                            Opt += subOpt;
                        }

                    }
                    // Drops the comma after the last entry, which would otherwise sit before the
                    // closing bracket.
                    if (Opt != "") { Opt = Opt.Substring(0, Opt.Length - 1); }
                    reVal = modFunc.errTag;
                    reVal += string.Format(",✓♪total_rows♪ : {0},", c);
                    reVal += "✓♪data♪ :[";
                    reVal += Opt + "✓]";

                }
            }
            catch (Exception)
            {
                reVal = modFunc.Set_Json_Error(150, p_Glb.SysErrorLst[150]);
            }
            return reVal;
        }

        /// <summary>
        /// Lists transactions from Zajel.Get_Transacion_for_SMS, passing Last_Tr and Acc_Id
        /// through, with a count first. This result does not start with errTag. With no rows, only
        /// the count is returned. The fetch happens before the try, so only failures while
        /// formatting rows become error 200.
        /// </summary>
        public string Get_Transacion_for_SMS(cStructer.Active Act
                                      , Int64 Last_Tr = 0, Int64 Acc_Id = 0)
        {
            string reVal = "";
            DataTable dt = Act.Obrilio.Account.Zajel.Get_Transacion_for_SMS(Last_Tr, Acc_Id);
            string Opt = "";

            reVal = string.Format("  ♪count♪ : {0},✓", dt.Rows.Count);
            try
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    Opt += "{" + string.Format("  ♪tr♪ : {0},✓", dt.Rows[i]["TR_Id"]);
                    Opt += string.Format("  ♪acc_id♪ : {0},", dt.Rows[i]["ACCId"]);
                    Opt += string.Format("  ♪code♪ : {0},", dt.Rows[i]["Code"]);
                    Opt += string.Format("  ♪amount♪ : {0},", dt.Rows[i]["Amount"]);
                    Opt += string.Format("  ♪balancd♪ : {0},", dt.Rows[i]["Balance"]);
                    Opt += string.Format("  ♪res♪ : {0},", dt.Rows[i]["res"]);
                    Opt += string.Format("  ♪faci♪ : {0}", dt.Rows[i]["faci"]) + "},";
                }
                // The trailing comma after the last row is dropped before the rows are wrapped in
                // the array value.
                if (Opt != "") { Opt = Opt.Substring(0, Opt.Length - 1); reVal += string.Format("  ♪array♪ : [✓{0}✓]", Opt); }
                else { reVal = string.Format("  ♪count♪ : {0}", dt.Rows.Count); }

            }
            catch (Exception)
            {
                reVal = modFunc.Set_Json_Error(200, p_Glb.SysErrorLst[200]);
            }
            return reVal;
        }

        /// <summary>
        /// One account's collected data. A nonzero acc_id equal to the requested id marks a filled
        /// record; ErrNum and ErrDesc carry the failure otherwise.
        /// </summary>
        private struct structAcc
        {
            public string acc_name;
            public string acc_lname;
            public Int64 acc_id;
            public string acc_num;
            public string iban;
            public int ccy;
            public string ccy_desc;
            public Int64 ccy_power;
            public string ccy_format;
            public string ccy_short;
            public int acc_type;
            public string acc_type_desc;
            public int cust_type;
            public string cust_type_desc;
            public int cust_class;
            public string cust_class_desc;
            public int state;
            public double balance;
            public double faci;
            public double reserve;
            public double clearans;
            public int zero_clearance;
            public string birth_date;
            public int gender;
            public string nationality_num;
            public int nat_id;
            public string open_date;
            public string state_date;
            public Int64 pic_id;
            public int notes_count;
            public string mobile;
            public string email;
            public string fax;
            public string zajel_id;
            public string zajel_pass;
            public string zajel_attrib;
            public int SC16;

            public string ISO_Card_Num;
            public bool ISO_Card_State;
            public Int64 ErrNum;
            public string ErrDesc;
        }
    }
}
