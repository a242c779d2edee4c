using Vallalin.Common.Exceptions;
using Vallalin.Common.Extensions;
using Vallalin.Common.Logging;
using Vallalin.Common.ProcessUtils;
using Vallalin.Common.Services.Config;
using Vallalin.Common.Shell;
using Vallalin.Common.Stubs;
using Vallalin.Common.Types;
using Vallalin.SharedLogic.Types;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using torderio.Options;
using CommandLine;

namespace Vallalin.SharedLogic.Polling.Runners;

/// <summary>
/// Runs shell commands with stub support; commands containing torderio get stub settings appended and
/// may run in-process instead of as a process.
/// </summary>
public class ShellRunner : IShellRunner
{
    private readonly StubProperties _stubProps;
    private readonly ShellStubsService _shellStubService;
    private readonly IProcessRunner _processRunner;
    private readonly bool _configExtendedLogging;

    private ILog _log = LogManager.GetLogger(typeof(ShellRunner));

    public ShellRunner(StubProperties stubProperties, ShellStubsService shellStubService,
        IProcessRunner processRunner)
    {
        _stubProps = stubProperties;
        _shellStubService = shellStubService;
        _processRunner = processRunner;
        
        _configExtendedLogging = ExtendedLogging.GetExtendedLogging();
    }

    public ShellRunResult Execute(string command, bool ignoreCache, string? stubCommand = null,
        HostInfo? hostInfo = null, bool extendedLogging = false, bool canUseStubs = true)
    {
        Stopwatch? stopWatch = null;
        var extLogging = _configExtendedLogging | extendedLogging;
        // An empty command is rejected before any timing or stub work starts.
        if (string.IsNullOrEmpty(command)) throw new ApplicationException("no command to run");
        if (extLogging)
        {
            stopWatch = new Stopwatch();
            stopWatch.Start();
        }

        ShellRunResult result;
        var isTorderio = command.Contains("torderio");

        if (isTorderio)
        {
            // The appended options pass model, stub folder, stub mode and host type to torderio;
            // hostInfo must be non-null here.
            command += $" --model-name \"{hostInfo.Model}\" --stub-path {_stubProps.StubFolder} --stubs-mode {_stubProps.Mode} --host-type {hostInfo.HostType}";

            // Legacy stubs are read here only when legacy stubs are enabled; otherwise torderio
            // receives the stub mode and handles stubs itself.
            if (_stubProps.Mode == StubMode.Read & canUseStubs && LegacyStubsConfig.LegacyStubsEnabled)
            {
                _log.Debug("Try to read data in old format for " + stubCommand);
                result = new ShellRunResult(ReadShellStub(command, stubCommand, hostInfo));
            }
            else if (TorderioConfig.UseAsLibrary)
            {
                result = ExecuteTordeRioAsLibraryApiCall(command);
            }
            else
            {
                var processRunResult = _processRunner.RunProcess(command, null);
                result = new ShellRunResult(processRunResult.Output.Trim('\r', '\n'), processRunResult.ExitCode);
            }
        }
        else if (_stubProps.Mode == StubMode.Read & canUseStubs)
        {
            var output = ReadShellStub(command, stubCommand, hostInfo);
            result = new ShellRunResult(output);
        }
        else 
        {
            // solnorio commands receive extra options built from hostInfo; the protocol as it is,
            // the other values through QuoteArgument.
            if (command.Contains("solnorio"))
            {
                if (hostInfo.Protocol is not null)
                {
                    command += $" --protocol {hostInfo.Protocol}";
                }
                if (hostInfo.CustomData is not null)
                {
                    if (hostInfo.CustomData.ContainsKey("parameters"))
                    {
                        // Parameters are serialized with HTML escaping, which keeps characters
                        // such as angle brackets and ampersands out of the raw command line.
                        var parametersJson = JsonConvert.SerializeObject((JToken)hostInfo.CustomData["parameters"],
                            new JsonSerializerSettings
                            {
                                Formatting = Formatting.Indented,
                                StringEscapeHandling = StringEscapeHandling.EscapeHtml
                            });
                        command += " --parameters " + QuoteArgument(parametersJson);
                    }
                    if (hostInfo.CustomData.ContainsKey("settingsFilePath"))
                    {
                        command += $" --settings_file_path {QuoteArgument($"{hostInfo.CustomData["settingsFilePath"]}")}";
                    }
			if (hostInfo.CustomData.ContainsKey("redfishApiBaseUrl"))
                    {
                        command += $" --redfish_api_base_url {QuoteArgument($"{hostInfo.CustomData["redfishApiBaseUrl"]}")}";
                    }
                }
            }
            
            var processRunResult = _processRunner.RunProcess(command, null);
            result = new ShellRunResult(processRunResult.Output, processRunResult.ExitCode);
        }

        // torderio output is not written here because torderio received the stub mode and stub folder
        // itself.
        if ((_stubProps.Mode == StubMode.Write) && !isTorderio)
        {
            WriteShellStub(command, result.Output, stubCommand, hostInfo);
        }

        if (extLogging)
        {
            stopWatch!.Stop();
            _log.Debug($"Command '{command}' executed in {stopWatch.Elapsed.TotalSeconds} seconds");
            _log.Debug("Result: " + result.Output);
        }

        return result;
    }

    /// <summary>
    /// Runs a long command (a firmware update tool) as Execute does, stubs included, and with
    /// outputToLogger writes its output line by line to the log4net logger named
    /// commandResultLogsFileName. The process runner always waits for the command to exit.
    /// </summary>
    public ShellRunResult Execute(string command, bool outputToLogger, string commandResultLogsFileName, HostInfo? hostInfo, bool wait)
    {
        var result = Execute(command, true, null, hostInfo);
        if (outputToLogger)
        {
            var resultLog = LogManager.GetLogger(typeof(ShellRunner).Assembly, commandResultLogsFileName);
            foreach (var line in result.Output.Split('\n'))
            {
                resultLog.Info(line.TrimEnd('\r'));
            }
        }

        return result;
    }

    /// <summary>
    /// Parses the command line into one of the known torderio option types and calls the matching API
    /// in-process.
    /// </summary>
    private static ShellRunResult ExecuteTordeRioAsLibraryApiCall(string command)
    {
        ShellRunResult? result = null;

        ProcessRunnerHelper.ExtractFilenameAndArgs(command, out string cmdFilename, out string args);
        
        // Only the arguments are parsed; the executable name is dropped.
        string[] argsValues = ProcessRunnerHelper.ParseStringAsCli(args);
        
        Parser.Default.ParseArguments(argsValues, 
            typeof(Options3450A2RAM),
            typeof(Options3450A2RAID),
            typeof(Options3450A2DISKS),
            typeof(Options3450A2CPU),
            typeof(Options3450A2RAIDPD),
            typeof(OptionsMLNXSYSDUMP),
            typeof(OptionsRAMINFO),
            typeof(OptionsINFO),
            typeof(OptionsDPC621AVCPU),
            typeof(OptionsDPC621AVHDD),
            typeof(OptionsDPC621AVRAM))
            .WithParsed<Options3450A2RAM>(opts => result = ExecuteSafe(() => torderio.Ram3450a2.Run3450A2RAMApi(opts)))
            .WithParsed<Options3450A2RAID>(opts => result = ExecuteSafe(() => torderio.Raid3450a2.Raid3450a2.RunRaidControllersApi(opts)))
            .WithParsed<Options3450A2DISKS>(opts => result = ExecuteSafe(() => torderio.Disk3450a2.Disk3450a2.RunPhysicalDisksApi(opts)))
            .WithParsed<Options3450A2CPU>(opts => result = ExecuteSafe(() => torderio.Cpu3450a2.Cpu3450a2.Run3450A2CPUApi(opts)))
            .WithParsed<Options3450A2RAIDPD>(opts => result = ExecuteSafe(() => torderio.Raid3450a2.Raid3450a2.RunPhysicalDisksApi(opts)))
            .WithParsed<OptionsMLNXSYSDUMP>(opts => result = ExecuteSafe(() => torderio.MlnxSysDump.RunApi(opts)))
            .WithParsed<OptionsRAMINFO>(opts => result = ExecuteSafe(() => torderio.RamInfo.RunInfoApi(opts)))
            .WithParsed<OptionsINFO>(opts => result = ExecuteSafe(() => torderio.Info.Info.RunApi(opts)))
            .WithParsed<OptionsDPC621AVCPU>(opts => result = ExecuteSafe(() => torderio.CpuDPC621AV.CpuDPC621AV.RunApi(opts)))
            .WithParsed<OptionsDPC621AVHDD>(opts => result = ExecuteSafe(() => torderio.HddDPC621AV.HddDPC621AV.RunApi(opts)))
            .WithParsed<OptionsDPC621AVRAM>(opts => result = ExecuteSafe(() => torderio.RamDPC621AV.RamDPC621AV.RunApi(opts)))
            .WithNotParsed(errors => { throw new VallalinException($"torderio as library api call is not supported for {command.HidePassword()} command. {Environment.NewLine}{string.Join(Environment.NewLine, errors)}", null); });

        return result!;
    }

    /// <summary>
    /// Wraps a value in single quotes and rejects any value that contains a single quote; a null
    /// value becomes two quotes with nothing between them.
    /// </summary>
    private static string QuoteArgument(string? value)
    {
        if (value is not null && value.Contains('\''))
        {
            throw new VallalinException("command argument must not contain a single quote character", null);
        }
        return $"'{value}'";
    }

    private string ReadShellStub(string command, string? stubCommand = null, HostInfo? hostInfo = null)
    {
        return _shellStubService.ReadData(command, stubCommand, hostInfo);
    }

    private void WriteShellStub(string command, string payload,
        string? stubCommand = null, HostInfo? hostInfo = null)
    {
        _shellStubService.SaveData(command, payload, stubCommand, hostInfo);
    }
    
    /// <summary>
    /// Every exception from a torderio call is turned into empty output with exit code 1, like a
    /// failed process, and successful output is trimmed of line breaks like the process path.
    /// </summary>
    private static ShellRunResult ExecuteSafe(Func<string> torderioCall)
    {
        try
        {
            var output = torderioCall();
            return new ShellRunResult(output.Trim('\r', '\n'), 0);
        }
        catch
        {
            return new ShellRunResult(string.Empty, 1);
        }
    }
}
