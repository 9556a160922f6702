// A stand-in for the licence server, which can't be had here. Being a licence server's stand-in,
// it always refuses: every request, /activate and /download among them, gets status 403 with a
// JSON body {"error": …}, so it never issues a licence or a package.
// Usage: mono LicenceServer.exe PORT   (listens on http://127.0.0.1:PORT/ until stopped)
using System;
using System.IO;
using System.Net;
using System.Text;

namespace GxSetup.Stubs {
  internal static class LicenceServer {
    static void Main(string[] args) {
      var http = new HttpListener();
      http.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
      http.Start();
      Console.WriteLine("Listening on http://127.0.0.1:" + args[0]);
      byte[] body = Encoding.UTF8.GetBytes("{\"error\":\"This stand-in licence server refuses every request.\"}");
      while (true) {
        HttpListenerContext ctx = http.GetContext();
        ctx.Request.InputStream.CopyTo(Stream.Null);
        ctx.Response.StatusCode = 403;
        ctx.Response.ContentType = "application/json";
        ctx.Response.ContentLength64 = body.Length;
        ctx.Response.OutputStream.Write(body, 0, body.Length);
        ctx.Response.Close();
      }
    }
  }
}
