using System.Net;
using System.Net.Sockets;
using System.Text;
using Vallalin.Common.Exceptions;
using Vallalin.Common.Services;
using Xunit;

namespace Vallalin.Common.Tests;

/// <summary>
/// A BMC stand-in on 127.0.0.1: a login sets a session cookie; other requests without it get 401;
/// the restore upload wants the session, the CSRF header and the file as the "config" form field.
/// </summary>
public sealed class RestClientTests : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _host;

    public RestClientTests()
    {
        // Port 0 gives a free port, released at once for HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _host = $"127.0.0.1:{port}";
        _listener.Prefixes.Add($"http://{_host}/");
        _listener.Start();
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            var request = context.Request;
            // The whole body is read first, because the upload checks search it as text.
            var body = await new StreamReader(request.InputStream).ReadToEndAsync();
            var answer = "{}";
            // Login answers with the session cookie and the CSRF token that the upload must send
            // back.
            if (request.Url!.AbsolutePath == "/api/arbf/session")
            {
                context.Response.AppendHeader("Set-Cookie", "sid=s1; Path=/");
                answer = "{\"CSRFToken\":\"t1\"}";
            }
            else if (request.Cookies["sid"]?.Value != "s1")
            {
                context.Response.StatusCode = 401;
            }
            else if (request.Headers["X-CSRFTOKEN"] == "t1" && request.ContentType!.StartsWith("multipart/form-data")
                     && body.Contains("name=config") && body.Contains("settings-42"))
            {
                answer = "{\"cc\":0}";
            }

            var bytes = Encoding.UTF8.GetBytes(answer);
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    [Fact]
    public async Task LoginSessionCarriesTheFileUpload()
    {
        var file = Path.GetTempFileName();
        await File.WriteAllTextAsync(file, "settings-42");
        // One client serves both calls, so the cookie from the login must be kept for the upload.
        var client = new RestClient(_host, "http", "admin", "secret", false);

        var login = await client.RequestCommandAsync("api/arbf/session?username=admin&password=secret", "POST");
        // The last two arguments name the file to send and its form field.
        var result = await client.RequestCommandAsync("api/maintenance/upload_restore", "POST", default,
            new Dictionary<string, string> { { "X-CSRFTOKEN", login["CSRFToken"]!.ToString() } }, file, "config");

        Assert.Equal(0, (int)result["cc"]!);
    }

    [Fact]
    public async Task WithoutSessionTheDeviceRefuses()
    {
        var client = new RestClient(_host, "http", "admin", "secret", false);

        // A 401 surfaces as VallalinNotAuthorizedException.
        await Assert.ThrowsAsync<VallalinNotAuthorizedException>(() => client.RequestCommandAsync("api/maintenance/download_config", "GET"));
    }

    public void Dispose() => _listener.Close();
}
