/*
 * Runs a small HTTP front end. Main reads port=, db= and server= arguments and starts an
 * HttpListener on every host name at that port. It then waits for one request at a time, and each
 * request is handled by Handle on a fresh HttpServer instance. All instances share the static
 * library object zjl, which Handle opens on the first request with the db and server values taken
 * in Main. A POST body goes to zjl.Send as text, or is answered directly when it is a ping; any
 * other method gets an HTML page showing the version.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Zajel
{
  class HttpServer
  {
    public static Zajel.ZajelLib zjl = new ZajelLib();
    /// <summary>
    /// Set by the first Handle call after zjl.Open, so Open runs once per process with the db and
    /// server values read in Main.
    /// </summary>
    static bool isOpen = false;
    static string port = "";
    static string serv = "";
    static string db = "";
    
    public static void Main(string[] args)
    {
      for (int i = 0; i < args.Length; i++)
      {
        string arg = args[i].Trim().Replace(" ", "");
        {
          if (arg.Length >= 5 && arg.Substring(0, 5).ToLower() == "port=")
          {
            port = arg.Substring(5);
          }
          if (arg.Length >= 3 && arg.Substring(0, 3).ToLower() == "db=")
          {
            db = arg.Substring(3);
          }
          if (arg.Length >= 7 && arg.Substring(0, 7).ToLower() == "server=")
          {
            serv = arg.Substring(7);
          }
        }
      }
      var url = "http://*:" + port.Trim() + "/";
      System.Console.WriteLine(string.Format("Zajel Rest version: {0}", modFunc.Version()));
      System.Console.WriteLine("Listening on {0}, Server: {1}, Db: {2}", url, serv, db);
      var httpListener = new HttpListener();
      httpListener.Prefixes.Add(url);
      httpListener.Start();

      while (true)
      {
        httpListener.Start();
        // Each pass starts one asynchronous accept and blocks until it completes, so the next
        // accept starts only after a request has arrived. Handle then runs with the listener as
        // its async state.
        var r = httpListener.BeginGetContext(new HttpServer().Handle, httpListener);
        r.AsyncWaitHandle.WaitOne();
      }
    }

    private static string aError = "{\"status\": \"error\",\"error\": \"Unauthorized\"}";
    private static bool useAuthenticationSchemes = false;

    public void Handle(IAsyncResult result)
    {
      // Requests are handled one at a time: they share the library, its connection and its parser.
      lock (zjl)
      {
        if (!isOpen)
        {
          zjl.Open(db,serv);
          isOpen = true;
        }
      }
      var context = ((HttpListener)result.AsyncState).EndGetContext(result);
      var sw = new StreamWriter(context.Response.OutputStream);
      string sRes;
      try
      {
        if (context.Request.HttpMethod.ToUpper()== "POST")
        {
          string json;
          using (Stream body = context.Request.InputStream)
          {
            using (var reader = new System.IO.StreamReader(body, Encoding.UTF8))
            {
              json = reader.ReadToEnd();
            }
          }
          System.Console.WriteLine("Requst in");
          // Lower-casing and dropping newlines and double quotes makes ping, PING and "ping" all
          // get "pong" without touching the library.
          if(json.ToLower().Replace("\n","").Replace("\"", "")=="ping")
          {
            sRes = "\"pong\"";
          }
          else{
            lock (zjl) sRes = zjl.Send(json);
          }
        }
        else
        {
          sRes = "<html><head><meta charset=\"utf-8\"></head><body><br><br><br><h1 style=\"text-align: center;\"><img src=\"https://logo.example/images/logo.png\" alt=\"logo\" width=128 height=162 </h1><h1 style=\"text-align: center;\">الشركة<br>Example Co.<strong></h1><h2 style=\"text-align: center;font-family:verdana;font-size:15px \">#APP#</h2></body></html>";
          string appName = string.Format("Zajel Rest API {0}", modFunc.Version());
          sRes = sRes.Replace("#APP#", appName);

        }
      }
      catch (Exception ex)
      {
        // The request still gets an answer, and the server goes on.
        sRes = modFunc.FinalResult(modFunc.Set_Json_Error(150, ex.Message), false);
      }
      // Closing the writer flushes the text and ends the response; StreamWriter writes UTF-8 by
      // default.
      sw.Write(sRes);
      sw.Close();
      context.Response.OutputStream.Close();
    }

  }
}
