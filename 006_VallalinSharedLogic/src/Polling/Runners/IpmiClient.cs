using System.Globalization;
using Vallalin.Common.Ipmi;
using Vallalin.Common.Services.Config;
using Vallalin.Common.ServiceInterfaces;
using Vallalin.Common.Shell;
using Vallalin.Common.Types;
using log4net;

namespace Vallalin.SharedLogic.Polling.Runners;

/// <summary>
/// IPMI through ipmitool run by the shell runner, so the shell runner records and replays it: the
/// stub command keeps the {IP}, {LOGIN} and {PASS} placeholders, as the other ipmitool stub
/// commands do. The ipmiToolInterface argument carries the ipmitool executable
/// (HostInfo.IpmiToolInterface, which HostInfoFactory fills with ConfigService.IpmiToolPath).
/// </summary>
public class IpmiClient : IIpmiClient
{
    // ipmitool subcommand per command key; ConfigService.IpmiCommands overrides an entry.
    private static readonly Dictionary<string, string> DefaultCommands = new()
    {
        ["sensorStates"] = "sensor",
        ["mcInfo"] = "mc info",
        ["mc guid"] = "mc guid",
        ["fru"] = "fru",
        ["lan print"] = "lan print",
    };

    private readonly IShellRunner _shellRunner;
    private readonly ConfigService _configService;
    private readonly ILog _log = LogManager.GetLogger(typeof(IpmiClient));

    public IpmiClient(IShellRunner shellRunner, ConfigService configService)
    {
        _shellRunner = shellRunner;
        _configService = configService;
    }

    public List<HostIpmiSensor> GetSensorStates(HostInfo hostInfo, bool ignoreCache, string ipmiToolInterface = null, bool extendedLogging = false)
    {
        var command = CreateCommandByType("sensorStates", hostInfo.Hostname, hostInfo.Username, hostInfo.Password, ipmiToolInterface);
        var stubCommand = CreateStubCommandByType("sensorStates", ipmiToolInterface);
        var output = _shellRunner.Execute(command, ignoreCache, stubCommand, hostInfo, extendedLogging).Output;
        if (!IpmiRawOutputUtil.IsOutputValid(output))
        {
            _log.Debug($"ipmitool sensor failed for {hostInfo.Hostname}");
            return new List<HostIpmiSensor>();
        }
        return ParseSensorList(output, DateTime.UtcNow);
    }

    public string CreateCommandByType(string cmd_key, string host, string login, string password, string ipmiToolInterface = null) =>
        $"{ipmiToolInterface ?? _configService.IpmiToolPath ?? "ipmitool"} -I lanplus -H {host} -U {login} -P {password} {GetSubcommand(cmd_key)}";

    public string CreateStubCommandByType(string cmd_key, string ipmiToolInterface = null) =>
        $"ipmitool -I lanplus -H {{IP}} -U {{LOGIN}} -P {{PASS}} {GetSubcommand(cmd_key)}";

    private string GetSubcommand(string cmdKey) =>
        _configService.IpmiCommands != null && _configService.IpmiCommands.TryGetValue(cmdKey, out var cmd) ? cmd
        : DefaultCommands.TryGetValue(cmdKey, out cmd) ? cmd
        : throw new ArgumentException("unknown ipmi command: " + cmdKey);

    /// <summary>
    /// Reads the table `ipmitool sensor` prints: name | value | units | status | lnr | lcr | lnc |
    /// unc | ucr | unr. Rows whose reading is not a number ("na") are left out.
    /// </summary>
    public static List<HostIpmiSensor> ParseSensorList(string output, DateTime time)
    {
        var result = new List<HostIpmiSensor>();
        foreach (var line in output.Split('\n'))
        {
            var cols = line.Split('|').Select(c => c.Trim()).ToArray();
            if (cols.Length < 4) continue;
            var value = ParseNumber(cols[1]);
            if (value == null) continue;
            double? Threshold(int i) => i < cols.Length ? ParseNumber(cols[i]) : null;
            result.Add(new HostIpmiSensor
            {
                Name = cols[0],
                Time = time,
                Value = value.Value,
                Scale = cols[2],
                State = cols[3],
                EventStatus = cols[3] switch
                {
                    "ok" => IpmiSensorStatus.Ok,
                    "nc" => IpmiSensorStatus.NonCritical,
                    "cr" => IpmiSensorStatus.Critical,
                    "nr" => IpmiSensorStatus.NonRecoverable,
                    _ => IpmiSensorStatus.Unknown
                },
                LowNonRecoverable = Threshold(4),
                LowCritical = Threshold(5),
                LowNonCritical = Threshold(6),
                UpperNonCritical = Threshold(7),
                UpperCritical = Threshold(8),
                UpperNonRecoverable = Threshold(9),
            });
        }
        return result;
    }

    private static double? ParseNumber(string text) =>
        text.StartsWith("0x") ? IpmiRawOutputUtil.ParseInteger(text)
        : double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
}
