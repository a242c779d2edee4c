using System.Net;
using System.Net.Sockets;
using Autofac;
using Vallalin.Common.ApiModels.Host;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Repositories.HostAttribute;
using Vallalin.SharedLogic.HostBmcAccount;
using Vallalin.SharedLogic.Polling.Runners;
using Xunit;

namespace Vallalin.SharedLogic.Tests;

/// <summary>
/// BMC accounts of a host changed through the account managers, against an `ipmitool` stand-in on
/// PATH and a Redfish stand-in on 127.0.0.1.
/// </summary>
[Collection(nameof(SharedLogicContainer))]
public class BmcAccountTests
{
    private readonly SharedLogicContainer _fixture;

    public BmcAccountTests(SharedLogicContainer fixture) => _fixture = fixture;

    /// <summary>
    /// The profile names no protocol, so the IPMI manager renames the account with ipmitool; the
    /// stand-in logs each argument it gets on a line of its own.
    /// </summary>
    [Fact]
    public async Task IpmiAccountNameReachesTheToolAsTyped()
    {
        var dir = Directory.CreateTempSubdirectory("ipmitool-").FullName;
        var tool = Path.Combine(dir, "ipmitool");
        File.WriteAllText(tool, "#!/bin/sh\nprintf '%s\\n' \"$@\" >> \"$0.log\"\n");
        File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
        try
        {
            var host = await _fixture.AddHost();
            var manager = await _fixture.Resolve<IHostBmcAccountManagerFactory>().Create(host);
            await _fixture.Live(() => manager.Update(host, new HostBmcAccountReadModel { Id = 3, Login = "backup" }, new HostBmcAccountWriteModel { Id = 3, Login = "backup2" }));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }

        Assert.Contains("backup2", File.ReadAllLines(tool + ".log"));
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// The Redfish manager (as the factory resolves it for a "redfish" profile) deletes an account
    /// with a DELETE to the BMC named by the host's redfish_api_base_url attribute.
    /// </summary>
    [Fact]
    public async Task RedfishAccountDeleteIsSentToTheBmc()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var baseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        using var listener = new HttpListener { Prefixes = { baseUrl } };
        listener.Start();
        var requests = new List<string>();
        _ = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            requests.Add($"{context.Request.HttpMethod} {context.Request.Url!.AbsolutePath} {context.Request.HasEntityBody}");
            await context.Response.OutputStream.WriteAsync("{}"u8.ToArray());
            context.Response.Close();
        });
        var host = await _fixture.AddHost();
        await _fixture.Resolve<IHostAttributeRepository>().Save(new HostAttributeEntity
            { Host = host, Name = RedfishRunner.BaseAddressAttributeName, Type = "STRING", Value = baseUrl, FromProfile = true });
        var manager = (IHostBmcAccountManager)_fixture.Container.Resolve(
            typeof(IHostBmcAccountManager).Assembly.GetType("Vallalin.SharedLogic.HostBmcAccount.HostBmcRedfishAccountManager")!);

        await _fixture.Live(() => manager.Delete(host, 5));

        Assert.Equal(new[] { "DELETE /redfish/v1/AccountService/Accounts/5 False" }, requests);
    }
}
