// Stand-in for a BMC (board management controller); it is not a real device and not part of the product.
// It listens on 127.0.0.1 only and answers what solnorio asks of a BMC:
//   POST /api/arbf/session?username=U&password=P        -> session cookie + {"CSRFToken": ...}
//   PUT  /api/maintenance/backup_config  (X-CSRFTOKEN)  -> prepares a backup of the current config
//   GET  /api/maintenance/download_config (X-CSRFTOKEN) -> the prepared backup as text
//   POST /api/maintenance/upload_restore (X-CSRFTOKEN, multipart field "config") -> restores the config
//   GET  /redfish/v1/Systems/Self/Bios     (Basic auth) -> {"Attributes": {...}}
//   POST /redfish/v1/Systems/Self/Bios/SD  (Basic auth) -> takes {"Attributes": {...}}, 204 without body
// Wrong credentials, session or token give 401. Settings it was given are kept, so a save after an
// apply returns them.
// Start: dotnet BmcStandIn.dll <port> [username] [password]   (defaults admin/admin)
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace BmcStandIn;

public static class Program
{
    static string _user = "admin", _password = "admin";
    static readonly Dictionary<string, string> Sessions = new(); // session id -> CSRF token
    static byte[] _config = Encoding.UTF8.GetBytes("[network]\nhostname=bmc\ndhcp=1\n[ipmi]\nlan_enabled=1\n");
    static byte[] _backup;
    static readonly JsonObject Bios = new() { ["BootMode"] = "UEFI", ["QuietBoot"] = "Enabled", ["SriovSupport"] = "Disabled" };

    public static async Task Main(string[] args)
    {
        int port = int.Parse(args[0]);
        if (args.Length > 2) { _user = args[1]; _password = args[2]; }
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"BMC stand-in listening on http://127.0.0.1:{port}/");
        while (true)
        {
            var ctx = await listener.GetContextAsync();
            try { Handle(ctx); }
            catch (Exception ex) { Reply(ctx, 500, "{\"error\":" + JsonValue.Create(ex.Message).ToJsonString() + "}"); }
        }
    }

    static void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        string path = req.Url!.AbsolutePath.TrimEnd('/'), method = req.HttpMethod;
        byte[] body;
        using (var ms = new MemoryStream()) { req.InputStream.CopyTo(ms); body = ms.ToArray(); }

        if (path == "/api/arbf/session" && method == "POST")
        {
            if (req.QueryString["username"] != _user || req.QueryString["password"] != _password)
            {
                Reply(ctx, 401, "{\"error\":\"invalid credentials\"}");
                return;
            }
            string id = Guid.NewGuid().ToString("N"), token = Guid.NewGuid().ToString("N")[..8];
            Sessions[id] = token;
            ctx.Response.AppendCookie(new Cookie("QSESSIONID", id, "/"));
            Reply(ctx, 200, new JsonObject { ["ok"] = 0, ["privilege"] = 4, ["CSRFToken"] = token }.ToJsonString());
            return;
        }
        if (path.StartsWith("/api/maintenance/"))
        {
            string id = req.Cookies["QSESSIONID"]?.Value, token = null;
            if (id == null || !Sessions.TryGetValue(id, out token) || req.Headers["X-CSRFTOKEN"] != token)
            {
                Reply(ctx, 401, "{\"error\":\"invalid session or CSRF token\"}");
                return;
            }
            switch (path[17..], method)
            {
                case ("backup_config", "PUT"):
                    _backup = _config;
                    Reply(ctx, 200, "{\"cc\":0}");
                    return;
                case ("download_config", "GET"):
                    if (_backup == null) Reply(ctx, 200, "{\"error\":\"no backup prepared\"}");
                    else Reply(ctx, 200, _backup, "application/octet-stream");
                    return;
                case ("upload_restore", "POST"):
                    var file = MultipartField(req.ContentType, body, "config");
                    if (file == null) { Reply(ctx, 200, "{\"cc\":1,\"error\":\"field config missing\"}"); return; }
                    _config = file;
                    Reply(ctx, 200, "{\"cc\":0}");
                    return;
            }
        }
        if (path.StartsWith("/redfish/v1/Systems/Self/Bios"))
        {
            var expected = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes($"{_user}:{_password}"));
            if (req.Headers["Authorization"] != expected)
            {
                ctx.Response.AddHeader("WWW-Authenticate", "Basic realm=\"BMC\"");
                Reply(ctx, 401, "{\"error\":\"unauthorized\"}");
                return;
            }
            if (path == "/redfish/v1/Systems/Self/Bios" && method == "GET")
            {
                var res = new JsonObject { ["@odata.id"] = "/redfish/v1/Systems/Self/Bios", ["Id"] = "Bios", ["Attributes"] = Bios.DeepClone() };
                Reply(ctx, 200, res.ToJsonString());
                return;
            }
            if (path == "/redfish/v1/Systems/Self/Bios/SD" && method == "POST")
            {
                if (JsonNode.Parse(body)?["Attributes"] is not JsonObject attrs)
                {
                    Reply(ctx, 400, "{\"error\":\"Attributes missing\"}");
                    return;
                }
                foreach (var (k, v) in attrs) Bios[k] = v?.DeepClone();
                ctx.Response.StatusCode = 204;
                ctx.Response.Close();
                return;
            }
        }
        Reply(ctx, 404, "{\"error\":\"not found\"}");
    }

    /// <summary>Content of the multipart/form-data part named <paramref name="name"/>, or null.</summary>
    static byte[] MultipartField(string contentType, byte[] body, string name)
    {
        var b = contentType?.Split(';').Select(p => p.Trim()).FirstOrDefault(p => p.StartsWith("boundary="));
        if (b == null) return null;
        var latin = Encoding.Latin1.GetString(body); // one char per byte, so offsets are byte offsets
        foreach (var part in latin.Split("--" + b[9..].Trim('"')))
        {
            int head = part.IndexOf("\r\n\r\n");
            if (head < 0) continue;
            var headers = part[..head];
            if (!headers.Contains($"name=\"{name}\"") && !headers.Contains($"name={name};") && !headers.EndsWith($"name={name}")) continue;
            var content = part[(head + 4)..];
            if (content.EndsWith("\r\n")) content = content[..^2];
            return Encoding.Latin1.GetBytes(content);
        }
        return null;
    }

    static void Reply(HttpListenerContext ctx, int status, string json) => Reply(ctx, status, Encoding.UTF8.GetBytes(json), "application/json");

    static void Reply(HttpListenerContext ctx, int status, byte[] data, string type)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type;
        ctx.Response.ContentLength64 = data.Length;
        ctx.Response.OutputStream.Write(data);
        ctx.Response.Close();
    }
}
