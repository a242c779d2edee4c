using System.Net;
using System.Text;
using Wibs;
using Xunit;

namespace Wibs.Tests;

public class WibsClientTests
{
    // A one-shot HTTP listener on 127.0.0.1 that answers every request with the given body.
    private static (Uri address, Task<string> query) Serve(string body)
    {
        // Binding port 0 lets the OS pick a free port. It is freed again at once so HttpListener
        // can claim it.
        var port = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        port.Start();
        var p = ((IPEndPoint)port.LocalEndpoint).Port;
        port.Stop();
        var listener = new HttpListener();
        // HttpListener prefixes must end with '/'. The client is given this same base address.
        listener.Prefixes.Add($"http://127.0.0.1:{p}/warranty/");
        listener.Start();
        var query = Task.Run(async () =>
        {
            var ctx = await listener.GetContextAsync();
            // Uri.Query keeps its leading '?', which the assertion expects.
            var q = ctx.Request.Url!.Query;
            var bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
            // Stopping after the first context makes this serve a single request. A second call
            // from the client would not be answered.
            listener.Stop();
            return q;
        });
        return (new Uri($"http://127.0.0.1:{p}/warranty/"), query);
    }

    [Fact]
    public async Task GetWarrantyAsync_ReadsCamelCaseReply()
    {
        var (address, query) = Serve("{\"serialNumber\":\"SN1\",\"manufacturer\":\"M\",\"warrantyProgramId\":7," +
                                     "\"isWarrantyActive\":true,\"warrantyFinishDate\":\"2027-01-02T00:00:00\"}");
        using var client = new WibsClient(address);

        var warranty = await client.GetWarrantyAsync("SN1", "tok");

        // Awaiting the query also proves the request reached the listener. Both the parameter
        // names and their order are fixed.
        Assert.Equal("?serial_no=SN1&token=tok", await query);
        Assert.Equal("SN1", warranty.SerialNumber);
        Assert.Equal(7, warranty.WarrantyProgramId);
        Assert.True(warranty.IsWarrantyActive);
        Assert.Equal(new DateTime(2027, 1, 2), warranty.WarrantyFinishDate);
    }

    [Fact]
    public async Task GetWarrantyAsync_BodyNotJson_ThrowsTokenExceptionWithBody()
    {
        // A plain-text reply must not surface as a JSON error. The exception's message carries the
        // body unchanged.
        var (address, _) = Serve("invalid token");
        using var client = new WibsClient(address);

        var e = await Assert.ThrowsAsync<WibsTokenException>(() => client.GetWarrantyAsync("SN1", "bad"));
        Assert.Equal("invalid token", e.Message);
    }

    [Fact]
    public async Task GetWarrantyAsync_ActiveButEmptyPlan_ThrowsWibsException()
    {
        // An active warranty with no plan fields is rejected, not returned half-empty.
        var (address, _) = Serve("{\"isWarrantyActive\":true}");
        using var client = new WibsClient(address);

        await Assert.ThrowsAsync<WibsException>(() => client.GetWarrantyAsync("SN1", "tok"));
    }
}
