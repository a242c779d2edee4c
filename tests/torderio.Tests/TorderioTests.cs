/*
 * Runs the torderio program as a child process through dotnet and checks the JSON it prints. Stub
 * tests write reply files under the keys that StubService derives from an ipmitool command line,
 * so USE_STUBS runs read those replies instead of reaching a device. The SAVE_TO_STUBS and live
 * tests put an executable script named ipmitool first on PATH and check what the program captures
 * or passes to it. Test-mode verbs and -T need no stubs or device. Host and StubFile must agree on
 * IP, host type and model, or the files written here are not the ones the program reads.
 */
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using Vallalin.Common.Stubs;
using Xunit;

namespace torderio.Tests;

/// <summary>Each verb runs as `torderio verb ...` (Program's own parsing); IPMI replies come from stub files.</summary>
public class TorderioTests
{
    /// <summary>
    /// Uses the host named by DOTNET_HOST_PATH when it is set, otherwise lets PATH resolve dotnet.
    /// </summary>
    private static readonly string Dotnet = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet";
    /// <summary>
    /// Stub keys are built from this text plus the raw bytes, so the placeholders and the doubled
    /// space must match exactly what the program builds.
    /// </summary>
    private const string Ipmi = "ipmitool  -I lanplus -H {IP} -U {LOGIN} -P {PASS} raw ";

    /// <summary>
    /// Returns only standard output. A null path keeps the inherited PATH, and a non-null one
    /// replaces it for the child.
    /// </summary>
    private static string Torderio(string path, params string[] args)
    {
        var psi = new ProcessStartInfo(Dotnet) { RedirectStandardOutput = true, UseShellExecute = false };
        if (path != null) psi.Environment["PATH"] = path;
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "torderio.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Reads all output before WaitForExit, so a child that fills the pipe cannot block while
        // the test waits for it to exit.
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    /// <summary>
    /// The IP, model and "server" host type here feed the same stub folder that StubFile computes.
    /// </summary>
    private static string[] Host(string stubs, string mode, string model) =>
        new[] { "-H", "127.0.0.1", "-U", "admin", "-P", "s3cret", "--stubs-mode", mode, "--stub-path", stubs, "--model-name", model, "--host-type", "server" };

    /// <summary>
    /// Resolves the stub folder for this model and host with the "shell" kind, then the file for
    /// one command.
    /// </summary>
    private static string StubFile(string stubs, string model, string command) =>
        StubService.MakeFilename(StubService.EnsureStubFolder(stubs, "server", model, "127.0.0.1", "shell"), command);

    /// <summary>
    /// Each test gets a fresh temporary folder, so stub sets never mix between tests.
    /// </summary>
    private static string NewFolder() => Directory.CreateTempSubdirectory("torderio-stubs").FullName;

    [Fact]
    public void Cpu3450a2_ReplaysSavedIpmiOutput()
    {
        var stubs = NewFolder();
        File.WriteAllText(StubFile(stubs, "3450A2", Ipmi + "0x32 0x5b 0x1 0x1 0x1"),
            " 44 45 9d 00 01 00 81 01 08 28 43 50 55 5f 30 29\n 00 01 0a 14 53 4b 58 20 55 30 00 00 98 08 00 00\n" +
            " 47 65 6e 75 69 6e 65 49 6e 74 65 6c 00 00 00 00\n 58 65 6f 6e 20 53 63 61 6c 61 62 6c 65 20 66 61\n" +
            " 6d 69 6c 79 00 00 00 00 00 00 00 00 00 00 53 6b\n 79 6c 61 6b 65 00 00 00 00 00 00 00 00 00 00 00\n" +
            " 00 00 00 00 00 00 00 00 00 00 00 00 49 6e 74 65\n 6c 28 52 29 20 58 65 6f 6e 28 52 29 20 53 69 6c\n" +
            " 76 65 72 20 34 31 31 34 20 43 50 55 20 40 20 32\n 2e 32 30 47 48 7a 00 00 00 00 00 00 00 00 35 36\n");

        // Slot 1 matches the 0x1 byte at the end of the stubbed command. Any other slot would look
        // up a file that does not exist.
        var cpu = JObject.Parse(Torderio(null, new[] { "3450a2cpu", "-S", "1" }.Concat(Host(stubs, "USE_STUBS", "3450A2")).ToArray()));

        Assert.Equal((10, 20, 2200, "GenuineIntel"), ((int)cpu["coreCount"], (int)cpu["threadCount"], (int)cpu["frequency"], (string)cpu["vendor"]));
        Assert.StartsWith("Intel(R) Xeon(R) Silver 4114", (string)cpu["brandIdName"]);
    }

    [Fact]
    public void HddDPC621AV_ReplaysTenSavedIpmiOutputs()
    {
        var stubs = NewFolder();
        var replies = new[] { "53 41 54 41 5f 44 65 76 69 63 65 30 5f 50 6f 72\n 74 34 00", "41 32 31 4e 36 30 00", "4e 2f 41 00",
            "4e 41 00", "53 41 54 41 00", "4f 43 5a 20 49 4e 54 52 45 50 49 44 00", "4e 41 00", "4e 41 00", "53 53 44 00", "45 6e 61 62 6c 65 64 00" };
        // The final byte is formatted as two hex digits, so i = 9 gives 0x09 and i = 0 gives 0x00.
        // This yields one stub per field index.
        for (var i = 0; i < replies.Length; i++)
            File.WriteAllText(StubFile(stubs, "DPC-621AV", Ipmi + $"0x3A 0xE4 0x01 0x2 0x4 0x{i:X2}"), replies[i]);

        // --Control 2 and slot 4 are the values carried in the stubbed commands.
        var hdd = JObject.Parse(Torderio(null, new[] { "DPC621AVHDD", "-S", "4", "--Control", "2" }.Concat(Host(stubs, "USE_STUBS", "DPC-621AV")).ToArray()));

        Assert.Equal(("SATA_Device0_Port4", "A21N60", "OCZ INTREPID", "SSD", "Enabled"),
            ((string)hdd["name"], (string)hdd["serialNumber"], (string)hdd["model"], (string)hdd["type"], (string)hdd["state"]));
    }

    [Fact]
    [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    public void SaveToStubs_RunsIpmitool_AndWritesTheStubThatUseStubsReplays()
    {
        var stubs = NewFolder();
        var bin = NewFolder(); // an ipmitool stand-in on PATH, answering like the device
        var reply = " 44 45 65 00 10 08 81 01 01 00 08 01 4a 42 30 4f\n 41 33 4d 30 00 00 48 47 53 54 20 48 54 45 37 32\n" +
                    " 31 30 31 30 41 39 45 36 33 30 00 00 00 00 00 00\n 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\n" +
                    " 00 00 00 00 00 00 00 00 00 00 00 00 0c 43 0f 00\n 03 00 03 20 20 20 20 20 20 4a 52 31 30 30 33 34\n 4d 31 4c 47 59 39 4b 00 cb 01 b4 88 e4 01 b4\n";
        // The quoted heredoc delimiter stops the shell from expanding anything, so the script
        // prints the reply byte for byte.
        File.WriteAllText(Path.Combine(bin, "ipmitool"), "#!/bin/sh\ncat <<'X'\n" + reply + "X\n");
        // Without the execute bit, the script could not be started when found on PATH.
        File.SetUnixFileMode(Path.Combine(bin, "ipmitool"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var verb = new[] { "3450a2id", "-S", "8" };

        // Putting bin first on PATH makes this script shadow any installed ipmitool.
        var live = Torderio(bin + ":" + Environment.GetEnvironmentVariable("PATH"), verb.Concat(Host(stubs, "SAVE_TO_STUBS", "3450A2")).ToArray());
        // Uses the default PATH and the same folder, so only the file written by the first run can
        // supply the reply.
        var replayed = Torderio(null, verb.Concat(Host(stubs, "USE_STUBS", "3450A2")).ToArray());

        // The id verb builds its command as " 0x32 0x5b 1 6 8", leading space included. This
        // differs from the cpu verb's format, and the key must match it.
        Assert.Equal(reply, File.ReadAllText(StubFile(stubs, "3450A2", Ipmi + " 0x32 0x5b 1 6 8")));
        Assert.Equal(live, replayed);
        Assert.Equal(("HGST", "HTE721010A9E630", 8), ((string)JObject.Parse(live)["Vendor"], (string)JObject.Parse(live)["Model"], (int)JObject.Parse(live)["SlotNumber"]));
    }

    [Fact]
    public void UseStubs_WithoutSavedOutput_PrintsNothing()
    {
        // The folder is empty, so no reply exists and the program prints only whitespace or
        // nothing.
        var output = Torderio(null, new[] { "3450a2ram", "-S", "0" }.Concat(Host(NewFolder(), "USE_STUBS", "3450A2")).ToArray());

        Assert.Equal("", output.Trim());
    }

    [Fact]
    public void RaidTestVerb_PrintsTheParsedSampleDisk()
    {
        // Test verbs parse a built-in sample and take no host arguments.
        var disk = JObject.Parse(Torderio(null, "3450a2raidtest"));

        Assert.Equal(("ATA", 2, 4000787030016UL), ((string)disk["VendorId"], (int)disk["SlotNumber"], (ulong)disk["SizeBytes"]));
    }

    [Fact]
    public void InfoVerb_TakesTheModelNameItsHelpNames()
    {
        var bios = Torderio(null, "info", "-M", "RaltevexStorm3450U2", "-C", "BiosInfo", "-T", "-H", "127.0.0.1", "-U", "admin", "-P", "s3cret");

        Assert.DoesNotContain("Unknown model", bios);
        // JToken.Parse throws on malformed output, which fails the test.
        JToken.Parse(bios);
    }

    [Fact]
    public void PdVerb_WithoutMaxSlot_ListsTheDisksUpToTheirSlot()
    {
        var stubs = NewFolder();
        // The three replies form a chain: each later command carries bytes in its text, and the
        // keys must match those bytes exactly.
        File.WriteAllText(StubFile(stubs, "3450A2", Ipmi + "0x32 0xEF 1 0 0"), " 01 00 00 00 00");
        File.WriteAllText(StubFile(stubs, "3450A2", Ipmi + "0x32 0xEF 3 0 0 0x00 0x00 0x00 0x00"), " 01 01 00 00 01 0c 00");
        File.WriteAllText(StubFile(stubs, "3450A2", Ipmi + "0x32 0xEF 4 0 0 0x00 0x00 0x00 0x00 0x0c 0x00"),
            " 02 01 00 00 18 00 00 00 41 54 41 20 20 20 20 20\n 54 4f 53 48 49 42 41 20 4d 47 30 34 41 43 41 34\n 35 37 54 32 4b 35 55 4c" +
            " 46 4a 4b 41 00 00 00 00\n 00 00 00 00 46 50 33 42 02 01 00 03 00 03 b0 be\n c0 d1 01 00 00 00 03 00 00 00 03 00 27 00 02 00\n 00 00 00");

        var pd = JArray.Parse(Torderio(null, new[] { "3450a2pd" }.Concat(Host(stubs, "USE_STUBS", "3450A2")).ToArray()));

        // With no max slot given, three entries are expected, and the third holds the ATA disk.
        Assert.Equal((3, "ATA"), (pd.Count, (string)pd[2]["VendorId"]));
    }

    [Fact]
    public void CpuAndRamTestVerbs_PrintTheirParsedSamples()
    {
        Assert.Equal(2200, (int)JObject.Parse(Torderio(null, "3450a2cputest"))["frequency"]);
        Assert.Equal(2, (int)JObject.Parse(Torderio(null, "3450a2ramtest"))["slot"]);
    }

    [Fact]
    [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    public void RamDPC621AV_WithAFailedSession_PrintsTheSessionError()
    {
        var bin = NewFolder(); // an ipmitool stand-in refusing the session, as with a wrong password
        // The script writes the session error to stderr and exits with status 1.
        File.WriteAllText(Path.Combine(bin, "ipmitool"), "#!/bin/sh\necho 'Error: Unable to establish IPMI v2 / RMCP+ session' >&2\nexit 1\n");
        File.SetUnixFileMode(Path.Combine(bin, "ipmitool"), UnixFileMode.UserRead | UnixFileMode.UserExecute);

        var ram = Torderio(bin + ":" + Environment.GetEnvironmentVariable("PATH"), "DPC621AVRAM", "-S", "1", "-H", "127.0.0.1", "-U", "admin", "-P", "wrong");

        // The expected _error value omits the "Error: " prefix that the script prints.
        Assert.Equal("Unable to establish IPMI v2 / RMCP+ session", (string)JObject.Parse(ram)["_error"]);
    }

    [Fact]
    [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    public void RamInfo_HandsIpmitoolAPasswordWithASpaceAsOneArgument()
    {
        var bin = NewFolder(); // an ipmitool stand-in writing down the arguments it gets
        // printf '%s\n' "$@" writes each received argument on its own line. A password split by
        // the shell would show up as two lines.
        File.WriteAllText(Path.Combine(bin, "ipmitool"), $"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{bin}/args'\n");
        File.SetUnixFileMode(Path.Combine(bin, "ipmitool"), UnixFileMode.UserRead | UnixFileMode.UserExecute);

        Torderio(bin + ":" + Environment.GetEnvironmentVariable("PATH"), "ramInfo", "-S", "1", "-H", "127.0.0.1", "-U", "admin", "-P", "pa ss");

        // Placeholders are replaced by the real host, login and password, and each raw byte is a
        // separate argument.
        Assert.Equal(new[] { "-I", "lanplus", "-H", "127.0.0.1", "-U", "admin", "-P", "pa ss", "raw", "0x32", "0x5b", "0x1", "0x2", "0x1" },
            File.ReadAllLines(Path.Combine(bin, "args")));
    }

    [Fact]
    public void InfoRaidInfo_TestMode_ReadsTheRocTemperatureOfTheSample()
    {
        var raid = JArray.Parse(Torderio(null, "info", "-M", "RaltevexStorm3450U2", "-C", "RaidInfo", "-T", "-H", "127.0.0.1", "-U", "admin", "-P", "s3cret"));

        // 0x49 is 73 in decimal.
        Assert.Equal(0x49, (int)raid[0]["ROC_Temperature"]);
    }
}
