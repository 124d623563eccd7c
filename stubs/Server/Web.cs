// Stand-in for the web API (login/enter/waiting/exit), the connectivity check and the Slack webhook, over HttpListener.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace Server
{
    public sealed class Web
    {
        readonly HttpListener listener = new HttpListener();
        readonly string accountsFile;

        public Web(int port, string accountsFile)
        {
            this.accountsFile = accountsFile;
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            listener.BeginGetContext(OnContext, null);
        }

        void OnContext(IAsyncResult ar)
        {
            HttpListenerContext ctx;
            try { ctx = listener.EndGetContext(ar); }
            finally { listener.BeginGetContext(OnContext, null); }
            try { Handle(ctx); }
            catch (Exception e)
            {
                Program.Log("error " + e.Message);
                try { Reply(ctx, 500, "text/plain", e.Message); } catch (Exception) { }
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            string body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
            string path = req.Url.AbsolutePath;
            Program.Log($"{req.HttpMethod} {path} {body}".TrimEnd());
            if (req.HttpMethod == "GET") { Reply(ctx, 200, "text/plain", "ok"); return; }
            if (req.HttpMethod != "POST") { Reply(ctx, 405, "text/plain", "method not allowed"); return; }
            // Any path under /slack is accepted, and only the text field is logged, while Slack's
            // incoming webhook checks the hook path and also renders blocks and attachments.
            if (path.StartsWith("/slack"))
            {
                Program.Log("Slack: " + JsonNode.Parse(body)?["text"]);
                Reply(ctx, 200, "text/plain", "ok");
                return;
            }
            string api = path.StartsWith("/api/") ? path.Substring(5) : path.StartsWith("/test/api/") ? path.Substring(10) : null;
            switch (api)
            {
                case "login.php": Reply(ctx, 200, "application/json", Login(JsonNode.Parse(body))); break;
                case "enter.php": case "waiting.php": case "exit.php":
                    Reply(ctx, 200, "application/json", new JsonObject { ["success"] = Accounts().Any(a => (string)a["user_id"] == (string)JsonNode.Parse(body)?["user_id"]) }.ToJsonString());
                    break;
                default: Reply(ctx, 404, "text/plain", "not found"); break;
            }
        }

        // Accounts file: JSON array of {id, password, user_id, is_staff, room_id, reserve_minutes, failed_reason}.
        string Login(JsonNode request)
        {
            string id = (string)request?["id"], pwd = (string)request?["pwd"];
            var account = Accounts().FirstOrDefault(a => (string)a["id"] == id);
            var res = new JsonObject { ["success"] = false, ["reserved_date"] = "", ["room_id"] = "", ["is_staff"] = false, ["user_id"] = "", ["failed_reason"] = "" };
            if (string.IsNullOrEmpty(id) || account == null || (string)account["password"] != pwd)
            {
                res["failed_reason"] = "Login_Failed";
                return res.ToJsonString();
            }
            res["user_id"] = (string)account["user_id"] ?? "";
            string failed = (string)account["failed_reason"];
            if (!string.IsNullOrEmpty(failed))
            {
                res["failed_reason"] = failed;
                return res.ToJsonString();
            }
            res["success"] = true;
            res["is_staff"] = account["is_staff"] != null && (bool)account["is_staff"];
            res["room_id"] = (string)account["room_id"] ?? "";
            var minutes = account["reserve_minutes"];
            if (minutes != null)
                res["reserved_date"] = DateTime.Now.AddMinutes((double)minutes).ToString("yyyy-MM-dd HH:mm:ss");
            return res.ToJsonString();
        }

        JsonArray Accounts() => JsonNode.Parse(File.ReadAllText(accountsFile)).AsArray();

        static void Reply(HttpListenerContext ctx, int status, string type, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type + "; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }
}
