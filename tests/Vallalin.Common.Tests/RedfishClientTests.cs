using System.Net;
using System.Net.Sockets;
using System.Text;
using Vallalin.Common.Exceptions;
using Vallalin.Common.Redfish;
using Xunit;

namespace Vallalin.Common.Tests;

/// <summary>
/// A Redfish BMC stand-in on 127.0.0.1 that takes a PATCH only when If-Match names the resource's
/// ETag (412 otherwise), as BIOS settings are patched.
/// </summary>
public sealed class RedfishClientTests : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _baseUrl;

    public RedfishClientTests()
    {
        // Port 0 makes the OS pick a free port. The probe is stopped at once so HttpListener can
        // take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _baseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(_baseUrl);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // Close in Dispose makes GetContextAsync throw, which ends this loop.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                // The ETag is compared with its quotes, as it travels in the header.
                var matches = context.Request.Headers["If-Match"] == "\"e1\"";
                context.Response.StatusCode = matches ? 200 : 412;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(matches ? "{\"ok\":true}" : "{}"));
                context.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();

    [Fact]
    public async Task PatchCarriesTheEtagAndAStaleOneFailsAsAsked()
    {
        using var client = new RedfishClient(_baseUrl, "admin", "admin");
        const string url = "redfish/v1/Systems/1/Bios/Settings", body = "{\"Attributes\":{}}";

        // With a matching ETag, the 200 and its JSON body come back.
        Assert.True((bool)(await client.SendRequestAsync(url, "PATCH", body, CancellationToken.None, true, "\"e1\""))!["ok"]!);
        // With the flag false, a 412 from a stale ETag gives null instead of throwing.
        Assert.Null(await client.SendRequestAsync(url, "PATCH", body, CancellationToken.None, false, "\"e0\""));
        // With the defaults the request fails with 412, and that surfaces as VallalinException.
        await Assert.ThrowsAsync<VallalinException>(() => client.SendRequestAsync(url, "PATCH", body));
    }
}
