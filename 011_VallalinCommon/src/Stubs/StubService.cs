using System.IO;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json;
using Vallalin.Common.Types;

namespace Vallalin.Common.Stubs;

/// <summary>
/// Lays out the stub tree: one folder per host, {StubFolder}/{HostType}/{Model}/{Hostname}, with a
/// subfolder per kind of source ("shell", "netapp", ...) and one file {command}.data per command.
/// </summary>
public class StubService
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(StubService));
    private readonly StubProperties _stubProperties;

    public StubService(StubProperties stubProperties)
    {
        _stubProperties = stubProperties;
    }

    public StubMode StubMode => _stubProperties.Mode;

    public string GetFolder(HostInfo hostInfo) =>
        Path.Combine(_stubProperties.StubFolder, hostInfo.HostType ?? "", hostInfo.Model ?? "", hostInfo.Hostname ?? "");

    /// <summary>
    /// The host's folder for one kind of source, created if absent.
    /// </summary>
    public string EnsureStubFolder(HostInfo hostInfo, string kind) =>
        EnsureStubFolder(Path.Combine(GetFolder(hostInfo), kind));

    public static string EnsureStubFolder(string root, string hostType, string model, string host, string kind) =>
        EnsureStubFolder(Path.Combine(root, hostType ?? "", model ?? "", host ?? "", kind));

    public static string EnsureStubFolder(string folder)
    {
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string MakeFilename(string folder, string command) => Path.Combine(folder, command + ".data");

    /// <summary>
    /// Writes the host's connection parameters (without the password) beside its stubs, so a
    /// dumped host can be set up again for replay.
    /// </summary>
    public async Task DumpParameters(HostInfo hostInfo)
    {
        var copy = hostInfo.Clone();
        copy.Password = null;
        var file = MakeFilename(EnsureStubFolder(GetFolder(hostInfo)), "parameters");
        await File.WriteAllTextAsync(file, JsonConvert.SerializeObject(copy, Formatting.Indented));
        Log.Info($"Parameters of {hostInfo.Hostname} dumped to {file}");
    }
}
