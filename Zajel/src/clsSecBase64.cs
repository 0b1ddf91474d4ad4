/*
 * Turns strings into and out of two reversible text forms keyed by the static Key. The #~# form
 * XORs each character with the repeated key and Base64-encodes the UTF-8 result. The #^# form
 * first swaps a set of characters for replacement characters, then XORs, and writes each character
 * as two hex digits. ReSec recognises either marker and reverses it, passing other text through
 * unchanged. MD5 is a separate helper that returns a hex hash.
 */
using System;
using System.Linq;
using System.Text;

namespace Zajel
{
    public static class clsSecBase64
    {
        /// <summary>
        /// Has to be set to a non-empty string before any Sec or ReSec call. Each method grows a
        /// working key by appending Key until the key is at least as long as the text.
        /// </summary>
        public static string Key;
        /// <summary>
        /// Paired by position with un_List: the character at index n in one list is swapped for the
        /// character at index n in the other, so the two lists must stay aligned.
        /// </summary>
        private const string ar_List = "اأإآبتثجحخدذرزسشصضطظعغفقكلمنهوؤيئءةىًٍَُِْـ";
        private const string un_List = "ÇÃÅÂÈÊËÌÍÎÏÐÑÒÓÔÕÖØÙÚÛÝÞßáãäåæÄíÆÁÉìóðõöòúÜ";

        public static string ReSec(object txt)
        {
            string sRet = "";
            // txt must not be null, because ToString is called on it. Text shorter than three
            // characters, or without a known marker, is returned unchanged.
            if (txt.ToString().Trim() != "" && txt.ToString().Length >= 3 && txt.ToString().Substring(0, 3) == "#~#")
            {
                sRet = ReSec64(txt.ToString());
            }
            else if (txt.ToString().Trim() != "" && txt.ToString().Length >= 3 && txt.ToString().Substring(0, 3) == "#^#")
            {
                sRet = ReSec5000(txt.ToString());
            }
            else
            {
                sRet = txt.ToString();
            }

            return sRet;
        }

        public static string MD5(string strToHash)
        {
            System.Security.Cryptography.MD5CryptoServiceProvider md5Hasher = new System.Security.Cryptography.MD5CryptoServiceProvider();
            var hashedBytes = md5Hasher.ComputeHash(Encoding.UTF8.GetBytes(strToHash));
            var sBuilder = new StringBuilder();
            foreach (var t in hashedBytes)
            {
                // Two lowercase hex digits per byte, so the result is always 32 characters.
                sBuilder.Append(t.ToString("x2"));
            }
            return sBuilder.ToString();
        }

        private static string ReSec64(string txt)
        {
            string sRet = "";
            string key = Key;
            txt = txt.Replace("#~#", "");
            // Throws FormatException when the text after the marker is not valid Base64.
            var base64EncodedBytes = System.Convert.FromBase64String(txt);
            string str = Encoding.UTF8.GetString(base64EncodedBytes);
            // The do loop appends at least once, so the working key is always at least twice as
            // long as Key.
            do
            {
                key += Key;
            } while (key.Length < str.Length);

            for (int i = 0; i < str.Length; i++)
            {
                char v = Convert.ToChar(str.Substring(i, 1));
                char k = Convert.ToChar(key.Substring(i, 1));
                char ch = (char)(v ^ k);
                sRet += ch.ToString();  
            }

            return sRet;
        }

        public static string Sec64(string txt)
        {
            string sRet = "";
            string key = Key;
            do
            {
                key += Key;
            } while (key.Length < txt.Length);

            for (int i = 0; i < txt.Length; i++)
            {
                char v = Convert.ToChar(txt.Substring(i, 1));
                char k = Convert.ToChar(key.Substring(i, 1));
                char ch = (char)(v ^ k);
                sRet += ch.ToString();
            }
            sRet = "#~#" + System.Convert.ToBase64String(Encoding.UTF8.GetBytes(sRet));

            return sRet;
        }

        public static string Sec5000(string txt)
        {
            string sRet = "";
            txt = FixArbChar_From(txt);
            string key = Key;
            do
            {
                key += Key;
            } while (key.Length < txt.Trim().Length);

            for (int i = 0; i < txt.Length; i++)
            {
                int v = Convert.ToChar(txt.Substring(i, 1));
                int k = Convert.ToChar(key.Substring(i, 1));
                // The leading 0 pads single-digit results, and only the last two digits are kept,
                // so every character yields exactly two. Example: 0x5 gives 05, and 0x1A3 gives
                // A3, dropping the high part.
                string x = "0" + string.Format("0x{0:X}", v ^ k).Replace("0x", "");
                sRet += x.Substring(x.Length - 2, 2);
            }
            sRet = "#^#" + sRet;
            return sRet;
        }

        private static string ReSec5000(string txt)
        {
            txt = txt.Replace("#^#", "");
            // An odd length gets an extra a so that the last pair can still be parsed.
            if (txt.Length % 2 == 1)
            {
                txt += "a";
            }
            string sRet = "";
            if (txt != "")
            {
                string key = Key;
                do
                {
                    key += Key;
                } while (key.Length < (txt.Trim().Length / 2));

                try
                {
                    // Character n comes from hex digits 2n and 2n+1 and is XORed with key
                    // character n. A parse error ends the loop without raising and returns what
                    // was decoded so far.
                    for (int i = 0; i < txt.Length; i = i + 2)
                    {
                        int v = Convert.ToInt32(txt.Substring(i, 2), 16);
                        int k = Convert.ToChar(key.Substring(i / 2, 1));
                        sRet += ((char)(v ^ k)).ToString();
                    }
                }
                catch (Exception)
                {
                }
            }
            else
            {
                sRet = txt.Trim();
            }

            // Reverses FixArbChar_From, so the swapped characters come back as the originals.
            sRet = FixArbChar_To(sRet);
            return sRet;
        }

        private static string FixArbChar_From(string txt)
        {
            string sRet = "";
            for (int i = 0; i < txt.Length; i++)
            {
                string ch = txt.Substring(i, 1);
                // The ordinal lookup compares exact characters; characters not in ar_List pass
                // through unchanged.
                int I = ar_List.IndexOf(ch, StringComparison.Ordinal);
                if (I >= 0)
                {
                    sRet += un_List.Substring(I, 1);
                }
                else
                {
                    sRet += ch;
                }

            }
            return sRet;
        }

        private static string FixArbChar_To(string txt)
        {
            string sRet = "";
            for (int i = 0; i < txt.Length; i++)
            {
                string ch = txt.Substring(i, 1);
                int I = un_List.IndexOf(ch, StringComparison.Ordinal);
                if (I >= 0)
                {
                    sRet += ar_List.Substring(I, 1);
                }
                else
                {
                    sRet += ch;
                }
            }
            return sRet;
        }

    }
}
