using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Xunit;

namespace solnorio.Tests;

/// <summary>Starts the BMC stand-in (stubs/BmcStandIn) on a free 127.0.0.1 port for the tests of this class.</summary>
public sealed class BmcFixture : IDisposable
{
    public readonly int Port;
    private readonly Process _bmc;

    public BmcFixture()
    {
        // Port 0 gets a free port from the OS, which is released for the child process to bind.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        Port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        var psi = new ProcessStartInfo(SolnorioTests.Dotnet) { RedirectStandardOutput = true, UseShellExecute = false };
        // The port and credentials go in as arguments. The tests pass this user and password as
        // the accepted pair.
        foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "BmcStandIn.dll"), Port.ToString(), "admin", "s3cret" })
            psi.ArgumentList.Add(a);
        _bmc = Process.Start(psi)!;
        // This blocks until the child prints its first line, so no test connects before it is
        // listening. If the process dies first, ReadLine gives null and the assertion fails.
        Assert.Contains("listening", _bmc.StandardOutput.ReadLine());
    }

    public void Dispose()
    {
        // Waiting for exit before Dispose ensures the process has ended by the time the fixture is
        // gone.
        _bmc.Kill();
        _bmc.WaitForExit();
        _bmc.Dispose();
    }
}

/// <summary>Each verb runs as `solnorio verb ...` (Program's own parsing and exit code) against the stand-in.</summary>
public class SolnorioTests : IClassFixture<BmcFixture>
{
    /// <summary>
    /// When DOTNET_HOST_PATH is unset, dotnet is looked up on PATH.
    /// </summary>
    public static readonly string Dotnet = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet";
    private readonly BmcFixture _bmc;

    public SolnorioTests(BmcFixture bmc) => _bmc = bmc;

    private static (int code, string stdout, string stderr) Solnorio(params string[] args)
    {
        var psi = new ProcessStartInfo(Dotnet)
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            WorkingDirectory = AppContext.BaseDirectory // solnorio reads ./log4net.config
        };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "solnorio.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Stderr is drained asynchronously while stdout is read. This keeps a full stderr pipe
        // from stalling the child before it exits.
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output, err.Result);
    }

    /// <summary>
    /// BMC verbs take host:port plus a protocol. BIOS verbs take the bare host and a separate
    /// Redfish base URL.
    /// </summary>
    private string[] Bmc(string verb, string password) =>
        new[] { verb, "-H", $"127.0.0.1:{_bmc.Port}", "-U", "admin", "-P", password, "--protocol", "http" };

    private string[] Bios(string verb, string password) =>
        new[] { verb, "-H", "127.0.0.1", "-U", "admin", "-P", password, "--redfish_api_base_url", $"http://127.0.0.1:{_bmc.Port}" };

    [Fact]
    public void ApplyBmcSettings_ThenSaveBmcSettings_ReturnsTheAppliedConfig()
    {
        var file = Path.GetTempFileName();
        // A unique hostname means the saved config can only match if this run's apply took effect.
        var config = "[network]\nhostname=bmc-" + Guid.NewGuid().ToString("N") + "\n";
        File.WriteAllText(file, config);

        var apply = Solnorio(Bmc("applyBmcSettings", "s3cret").Append("--settings_file_path").Append(file).ToArray());
        // Stdout must be exactly "OK", with no trailing newline.
        Assert.Equal((0, "OK"), (apply.code, apply.stdout));

        var save = Solnorio(Bmc("saveBmcSettings", "s3cret").Append("--parameters").Append("{\"network\":1}").ToArray());
        // Save returns the applied file byte for byte, trailing newline included.
        Assert.Equal((0, config), (save.code, save.stdout));
    }

    [Fact]
    public void ApplyBiosSettings_ThenSaveBiosSettings_ReturnsTheAppliedAttributes()
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, "{\"Attributes\":{\"QuietBoot\":\"Disabled\"}}");

        var apply = Solnorio(Bios("applyBiosSettings", "s3cret").Append("--settings_file_path").Append(file).ToArray());
        Assert.Equal((0, "OK"), (apply.code, apply.stdout));

        var save = Solnorio(Bios("saveBiosSettings", "s3cret"));
        Assert.Equal(0, save.code);
        var attributes = (JObject)JObject.Parse(save.stdout)["Attributes"];
        Assert.Equal("Disabled", (string)attributes["QuietBoot"]);
        // BootMode was not in the applied file, so applying must keep attributes it does not
        // mention.
        Assert.Equal("UEFI", (string)attributes["BootMode"]);
    }

    [Fact]
    public void WrongPassword_ExitsWithOne_AuthenticationFailed()
    {
        var bmc = Solnorio(Bmc("saveBmcSettings", "wrong").Append("--parameters").Append("{}").ToArray());
        var bios = Solnorio(Bios("saveBiosSettings", "wrong"));

        // Both verb families fail the same way: exit code 1, nothing on stdout, and the message on
        // stderr.
        Assert.Equal((1, "", "#ERROR#: Authentication failed"), bmc);
        Assert.Equal((1, "", "#ERROR#: Authentication failed"), bios);
    }
}
