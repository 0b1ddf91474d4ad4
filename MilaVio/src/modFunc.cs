/*
 * Holds static helpers that turn database values and user text into numbers, booleans, dates and
 * strings without throwing; a failure gives 0, false, "" or a default date. FixNull is the base
 * most of them use, mapping null and DBNull to "" and trimming. The class also holds small
 * utilities for paths, number formatting, random digit strings, the Windows Application event log
 * and the assembly's file version.
 */
using System;
using System.Reflection;
using System.Diagnostics;

namespace MilaVio
{
    static class modFunc
    {
        internal static int FixInt(object x)
        {
            int ret = 0;
            try
            {
                // int.Parse rejects "12.5" and out-of-range values, so those give 0; ValInt
                // truncates instead.
                ret = int.Parse(FixNull(x));
            }
            catch(Exception) { }
            return ret;
        }
        internal static long FixLong(object x)
        {
            long ret = 0;
            try
            {
                ret = long.Parse(FixNull(x));
            }
            catch (Exception) { }
            return ret;
        }
        internal static double FixDouble(object x)
        {
            double ret = 0;
            try
            {
                // This helper skips FixNull, so null throws inside the try and gives 0, while
                // surrounding spaces go to double.Parse as they are.
                ret = double.Parse(x.ToString());
            }
            catch (Exception) { }
            return ret;
        }

        internal static string FixNull(object x)
        {
            string ret = "";
            try
            {
                if (x == null | x==DBNull.Value) x = "";
                ret = x.ToString().Trim();
            }
            catch (Exception) { }
            return ret;
        }
        internal static bool FixBool(object x)
        {
            string ret = "";
            double d = 0;
            try
            {
                ret = FixNull(x).ToUpper();
            }
            catch (Exception) { }
            if (ret.Length > 0)
            {
                try
                {
                    d = double.Parse(ret);
                }
                catch (Exception) { }
            }
            // True for "TRUE" in any letter case or for any non-zero number, so "1" and "-2.5" are
            // true while "yes" and "0" are false.
            return (ret == "TRUE" | d != 0);
        }
        internal static DateTime FixDate(object x, DateTime defDate = new DateTime())
        {
            DateTime ret = new DateTime();
            try
            {
                // DBNull gives defDate. Null becomes "" through FixNull, and "" or unparsable text
                // fails to parse, which also ends at defDate.
                if (x == DBNull.Value) x = defDate;
                ret = DateTime.Parse(FixNull(x));
            }
            catch (Exception)
            {
                ret = defDate;
            }
            return ret;
        }
        internal static double ValDouble(object x)
        {
            double ret = 0;
            string s = FixNull(x);
            try
            {
                ret = double.Parse(s);
            }
            catch (Exception) {
                if (s.Length > 0)
                    ret = ValDouble(s.Substring(0, s.Length - 1));
            }
            return ret;
        }
        internal static long ValLong(object x)
        {
            // The fraction is dropped, so "12.5" gives 12.
            return (long)ValDouble(x);
        }
        internal static int ValInt(object x)
        {
            return (int)ValDouble(x);
        }

        internal static bool IsDate(object Dt)
        {
            DateTime d;
            bool ret = false;
            Dt = FixNull(Dt);
            try
            {
                ret = DateTime.TryParse(Dt.ToString(), out d);
            }
            catch (Exception) { }
            return ret;
        }

        internal static string FixPath(string pt)
        {
            string ret = FixNull(pt);
            try{
                // Tests the trimmed value; a null or empty pt throws inside the try and returns
                // without a trailing backslash.
                if (ret.Substring(ret.Length-1)!="\\") ret += "\\";
            } catch{}
            return ret;
        }

        internal static string Format(string Pattern, object Number, long Pwr = 1)
        {
            double n = FixDouble(Number);

            // The number is divided by Pwr before formatting, so Format("0.00", 1234, 100) gives
            // "12.34".
            return string.Format("{0:" + Pattern + "}", n / Pwr);
        }

        internal static string Get_RandomNum(int Length)
        {
            string Random_Number = "";
            Random R = new Random();
            while( Random_Number.Length < Length )
                Random_Number += R.Next( 1000, 9999 ).ToString( );
            return Random_Number.Substring( 0, Length );
        }

        internal static void Write_To_Log(string msg)
        {
            string eventSource = "Application";
            using (EventLog myLog = new EventLog("Application"))
            {
                // Writes under the source "Application" with event id 101 and category 1.
                myLog.Source = eventSource;
                myLog.WriteEntry(msg, EventLogEntryType.Information, 101, 1);
            }
        }
        internal static string GetVer()
        {
            Assembly assem = Assembly.GetExecutingAssembly();
            FileVersionInfo ver = FileVersionInfo.GetVersionInfo(assem.Location);

            return ver.FileVersion;
        }
        internal static string GetVer_String()
        {
            string[] sFullVer=GetVer().Split('.');

            string s0 = "0000" + sFullVer[0];
            string s1 = "0000" + sFullVer[1];
            string s2 = "0000" + sFullVer[2];
            string s3 = "0000" + sFullVer[3];

            string S = s0.Substring(s0.Length - 4) +
                s1.Substring(s1.Length - 4) +
                s2.Substring(s2.Length - 4) +
                s3.Substring(s3.Length - 4);

            return S;
        }

    }
}
