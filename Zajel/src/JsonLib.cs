/*
 * Parses a flat JSON object into parallel key and value arrays when body is set, and lets callers
 * read them by index or by case-insensitive key. Braces are stripped, so nested objects are
 * flattened into the same list. Quotes are swapped for ♪ during the scan, so commas and colons
 * inside quoted text are not treated as separators.
 */
using System;
using static Zajel.cStructer;

namespace Zajel
{
  class JsonLib
  {
    string[] key;
    string[] val;

    int p_count;
    public int JCount
    {
      get { return p_count; }
    }

    public string JKey(int idx)
    {
      return key[idx];
    }
    public string JVal(int idx)
    {
      return val[idx];
    }

    public string GetValue(string Key)
    {
      string sRet = "";
      for (int i = 0; i < p_count; i++)
      {
        string k = key[i];
        // The comparison ignores case and the spaces around Key. The first match wins, and a
        // missing key gives an empty string.
        if (k.ToUpper()== Key.Trim().ToUpper())
        {
          sRet = val[i];
          break;
        }
      }
      return sRet;
    }

    string p_body = "";
    public string body
    {
      get { return p_body; }
      set
      {
        p_body = value;
        // The extra trailing commas make sure the last pair is closed by a separator; the empty
        // piece after it is dropped later because its key is empty. Example: {"a":"1","b":"x,y"}
        // yields a=1 and b=x,y.
        string txt = p_body + ",,";
        txt = txt.Replace("\r\n", "").Replace("{", "").Replace("}", "").Replace("\"", "♪");

        int p = 0;
        p_count = 0;
        // Splitting on every comma gives at least as many slots as there are commas outside
        // quotes, so each piece found by the scan has a slot.
        string[] v = new string[txt.Split(',').Length];
        bool inQuotes = false;
        string tmp = "";

        for (int i = 0; i < txt.Length; i++)
        {
          string ch = txt.Substring(i, 1);
          tmp += ch;
          if (ch == "♪")
          {
            inQuotes = !inQuotes;
          }
          if (inQuotes == false && ch == ",")
          {
            p++;
            //Add new item 
            if (tmp != "")
            {
              tmp = tmp.Substring(0, tmp.Length - 1);
            }
            v[p - 1] = tmp.Trim().Replace("♪", "\"");
            tmp = "";
          }
        }

        foreach (string m in v)
        {
          // Appending a colon makes SplitKeyValue return at least two parts even when the piece
          // has no colon. With a second unquoted colon, as in a:1:2, only 1 is kept as the value.
          string c = m + ":";
          var arr = SplitKeyValue(c);
          string k = arr[0].Trim().Replace("\"", "");
          if (k != "")
          {
            p_count++;
          }
        }
        key = new string[p_count];
        val = new string[p_count];

        int j = 0;
        foreach (string m in v)
        {
          string c = m + ":";
          var arr = SplitKeyValue(c);
          string k = arr[0].Trim().Replace("\"", "");
          string sValue = arr[1].Trim().Replace("\"","");
          if (k != "")
          {
            key[j] = k;
            val[j] = sValue;
            j++;
          }
        }

      }
    }

    private string[] SplitKeyValue(string txt)
    {
      string sRet = "";
      int quoted = 0;
      for (int i = 0; i < txt.Length; i++)
      {
        string ch = txt.Substring(i, 1);
        if ((ch == "♪" | ch == "\""))
        {
          quoted = Math.Abs(quoted - 1);
        }
        if (ch == ":" & quoted == 0)
        {
          ch = "Ǣ";
        }
        sRet += ch;
      }

      return sRet.Split('Ǣ');
    }

  }
}
