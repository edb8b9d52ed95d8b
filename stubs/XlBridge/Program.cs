// Stand-in for the XL++ (Superset) bridge at http://127.0.0.1:5000 that XLRaterCore's SupersetBridgeManager
// hands tables to and 004's DashboardWindow shows: it keeps what is registered (POST /register/table,
// POST /register/file) and lists it at /dashboard (HTML) and /tables (JSON).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace XlBridge
{
    /// <summary>
    /// A single-threaded HttpListener loop that serves one request at a time against an in-memory
    /// dictionary keyed by table name, ignoring case, so registering a name again replaces its
    /// entry; a registration keeps only the row count and the first row's column names, not the
    /// rows themselves, and any exception thrown while handling a request becomes a 400 reply
    /// carrying its message.
    /// </summary>
    public static class Program
    {
        private static readonly Dictionary<string, JObject> Tables =
            new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5000/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("XL++ bridge listening on " + prefix);
            while (true)
            {
                var ctx = listener.GetContext();
                try { Handle(ctx); }
                catch (Exception ex) { Reply(ctx, 400, "text/plain", ex.Message); }
            }
        }

        private static void Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath.TrimEnd('/');
            if (ctx.Request.HttpMethod == "POST" && (path == "/register/table" || path == "/register/file"))
            {
                string body;
                using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                var o = JObject.Parse(body);
                string name = (string)o["name"];
                if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("name is required");
                var rows = o["rows"] as JArray;
                Tables[name] = new JObject
                {
                    ["name"] = name,
                    ["source"] = path == "/register/table" ? "excel" : (string)o["format"] ?? "file",
                    ["path"] = o["path"],
                    ["rows"] = rows?.Count,
                    ["columns"] = new JArray(((rows?.FirstOrDefault() as JObject)?.Properties().Select(p => p.Name))
                                             ?? Enumerable.Empty<string>()),
                    ["registered"] = DateTime.Now.ToString("s")
                };
                Reply(ctx, 200, "application/json", "{\"ok\":true}");
            }
            else if (path == "/tables")
                Reply(ctx, 200, "application/json", JsonConvert.SerializeObject(Tables.Values));
            else if (path == "/dashboard" || path == "")
                Reply(ctx, 200, "text/html; charset=utf-8", Dashboard());
            else
                Reply(ctx, 404, "text/plain", "not found");
        }

        private static string Dashboard()
        {
            var sb = new StringBuilder("<!DOCTYPE html><html><head><title>XL++ Dashboard</title></head><body>");
            sb.Append("<h1>XL++ Dashboard</h1><table border=\"1\"><tr><th>Table</th><th>Source</th><th>Rows</th>")
              .Append("<th>Columns</th><th>Path</th><th>Registered</th></tr>");
            foreach (var t in Tables.Values)
                sb.Append("<tr><td>").Append(WebUtility.HtmlEncode((string)t["name"]))
                  .Append("</td><td>").Append(WebUtility.HtmlEncode((string)t["source"]))
                  .Append("</td><td>").Append(t["rows"])
                  .Append("</td><td>").Append(WebUtility.HtmlEncode(string.Join(", ", t["columns"].Values<string>())))
                  .Append("</td><td>").Append(WebUtility.HtmlEncode((string)t["path"]))
                  .Append("</td><td>").Append(t["registered"]).Append("</td></tr>");
            return sb.Append("</table></body></html>").ToString();
        }

        private static void Reply(HttpListenerContext ctx, int status, string type, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }
}
