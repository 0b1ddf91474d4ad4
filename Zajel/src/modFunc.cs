/*
 * Shared helpers for the request handler. They build and finish marker-delimited reply text, and
 * convert bad input into zero, empty or default values. Other helpers escape SQL literals, compute
 * an MD5 hex digest, mirror characters and recompress JPEG images. The static fields are
 * process-wide, so LastError_* and RowsCount are shared by every caller.
 */
using System;
using System.Text;

namespace Zajel
{
    static class modFunc
    {

        public static long LastError_Number;
        public static string LastError_Descr;
        public static int p_SystemTimeout = 20;
        public static int RowsCount;
        /// <summary>
        /// A success header in the same marker form that Set_Json_Error produces for code 0.
        /// </summary>
        public static string errTag = "♪error♪ : 0,✓  ♪error_desc♪ : ♪♪";
        /// <summary>
        /// Records the error in the shared LastError fields. STrim replaces any ♪ in the
        /// description with ', so the text cannot break the markers.
        /// </summary>
        public static string Set_Json_Error(long err, string ErrDesc)
        {
            LastError_Number = err;
            LastError_Descr = ErrDesc;
            return $"♪error♪ : {err},✓  ♪error_desc♪ : ♪{STrim(ErrDesc)}♪";
        }
        internal static string Version()
        {
            return System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();
        }
        /// <summary>
        /// Turns marker text into the final reply. ✓ separates entries and ♪ stands for a double
        /// quote, and real double quotes are first changed to single quotes. For example, errTag
        /// becomes {"error":0,"error_desc":""} in short form. In long form each ✓ becomes a line
        /// break and a space is kept on both sides of the colon.
        /// </summary>
        internal static string FinalResult(string txt, bool shortText, bool ForceShort = false)
        {
            string r = "{✓" + txt.Replace("\"", "'") + "✓}";
            r = r.Replace("♪ : ", "♪:");
            r = r.Replace(": ♪", ":♪");
            r = r.Replace("  ♪", "♪");
            r = r.Replace(" ♪", "♪");
            if (shortText | ForceShort)
            {
                r = r.Replace("✓", "");
            }
            else
            {
                r = r.Replace("✓", "\r\n");
                r = r.Replace("♪:", "♪ : ");
            }
            r = r.Replace("♪", "\"");
            return r;
        }
        internal static string FormatDate(object x)
        {
            System.DateTime dt = new System.DateTime();
            // A value that is not a date formats as the default DateTime, 0001/01/01.
            if (CheckDate(x.ToString()))
                dt = System.Convert.ToDateTime(x.ToString());
            return dt.ToString("yyyy/MM/dd");
        }
        internal static bool CheckDate(string date)
        {
            try
            {
                DateTime.Parse(date);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Any failure gives 0: a null argument, a non-numeric string, or a number out of double
        /// range.
        /// </summary>
        internal static double FixDval(object txt)
        {
            double r = 0;
            try
            {
                r = System.Convert.ToDouble(txt.ToString());
            }
            catch { }
            return r;
        }
        /// <summary>
        /// The double is rounded half to even by Convert.ToInt32, so "2.5" gives 2. Values outside
        /// int range throw, because only the parsing is guarded.
        /// </summary>
        internal static int FixVal(object txt)
        {
            return System.Convert.ToInt32(FixDval(txt));
        }
        internal static long FixLVal(object txt)
        {
            return System.Convert.ToInt64(FixDval(txt));
        }
        internal static string FixNull(object txt)
        {
            string r = "";
            try
            {
                r = txt.ToString().Trim();
            }
            catch { }
            return r;
        }
        /// <summary>
        /// Null or unparseable input yields the default DateTime.
        /// </summary>
        internal static DateTime FixLDate(object txt)
        {
            System.DateTime r = new System.DateTime();
            try
            {
                r = System.Convert.ToDateTime(txt);
            }
            catch (Exception) { }
            return r;
        }
        internal static string STrim(string txt)
        {
            return FixNull(txt).Replace("♪", "'");
        }
        internal static string SqlText(string txt)
        {
            // Null becomes an empty string, and each single quote is doubled for use inside a
            // quoted SQL literal.
            return (txt ?? "").Replace("'", "''");
        }
        /// <summary>
        /// Each letter or digit is replaced by the character at the mirrored position in the
        /// 62-character alphabet, so '0' becomes 'z' and 'A' becomes 'p'. Other characters pass
        /// through. Applying it twice restores the input.
        /// </summary>
        internal static string SimpleSecrit(string data)
        {
            string ch = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
            string r = "";
            string tr = "";
            for (int i01 = 0; i01 < data.Length; i01++)
            {
                string c = data.Substring(i01, 1);
                int v = ch.IndexOf(c);
                if (v >= 0)
                {
                    tr = ch.Substring(ch.Length - v - 1, 1);
                }
                else
                {
                    tr = c;
                }
                r += tr;
            }
            return r;
        }
        /// <summary>
        /// Every exception from loading or saving is swallowed; if either step fails, nothing is
        /// written.
        /// </summary>
        internal static void CompressImage(string SourcePath, string DestPath, int quality)
        {
            try
            {
                using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(SourcePath))
                {
                    System.Drawing.Imaging.ImageCodecInfo jpgEncoder = GetEncoder(System.Drawing.Imaging.ImageFormat.Jpeg);
                    System.Drawing.Imaging.Encoder myEncoder = System.Drawing.Imaging.Encoder.Quality;
                    System.Drawing.Imaging.EncoderParameters myEncoderParameters = new System.Drawing.Imaging.EncoderParameters(1);
                    System.Drawing.Imaging.EncoderParameter myEncoderParameter = new System.Drawing.Imaging.EncoderParameter(myEncoder, (long)quality);
                    myEncoderParameters.Param[0] = myEncoderParameter;
                    try
                    {
                        bmp.Save(DestPath, jpgEncoder, myEncoderParameters);
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Returns the codec whose FormatID matches the format's Guid, or null if none matches.
        /// </summary>
        private static System.Drawing.Imaging.ImageCodecInfo GetEncoder(System.Drawing.Imaging.ImageFormat format)
        {
            var codecs = System.Drawing.Imaging.ImageCodecInfo.GetImageDecoders();
            foreach (var codec in codecs)
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }
            return null;
        }
        public static string MD5(string input)
        {
            byte[] bytes = new System.Text.UTF8Encoding().GetBytes(input);
            // Returns 32 lowercase hex characters of the MD5 of the UTF-8 bytes.
            string s = System.BitConverter.ToString(((System.Security.Cryptography.HashAlgorithm)System.Security.Cryptography.CryptoConfig.CreateFromName("MD5")).ComputeHash(bytes)).Replace("-", string.Empty).ToLower();
            return s;
        }
    }
}
