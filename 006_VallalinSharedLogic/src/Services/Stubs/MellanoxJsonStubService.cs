/*
 * Stores and replays JSON responses for each host under a "mlnxjson" subfolder obtained from
 * StubService, with one file per stub command. ReadData and SaveData both resolve the folder first
 * and then build the same command-based file name, so a command saved once can be read back later.
 * Saving is refused unless the configured stub mode is Save.
 */
using System;
using System.IO;
using Vallalin.Common.Services.Config;
using Vallalin.Common.Stubs;
using Vallalin.Common.Types;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using log4net;

namespace Vallalin.SharedLogic.Services.Stubs;

public class MellanoxJsonStubService
{
	private readonly StubService _stubService;
	private readonly StubProperties stubProperties;
	private readonly ILog _log = LogManager.GetLogger(typeof(MellanoxJsonStubService));

	public MellanoxJsonStubService(ConfigService configService, StubService stubService)
	{
		_stubService = stubService;
		stubProperties = configService.StubProps;
	}

	/// <summary>
	/// A missing file is logged with host and command and returns null instead of throwing, so
	/// callers must handle null.
	/// </summary>
	public JToken ReadData(HostInfo hostInfo, string stubCommand)
	{
		string folder = EnsureStubFolder(hostInfo);
		string file = MakeFilename(folder, stubCommand);
		if (!File.Exists(file))
		{
			_log.Error("json stub data missing for " + hostInfo.Hostname + "_" + stubCommand);
			return null;
		}
		string text = File.ReadAllText(file);
		return (JToken)JsonConvert.DeserializeObject(text);
	}
	public void SaveData(HostInfo hostInfo, string stubCommand, JToken value)
	{
		// The mode check comes before any folder lookup or write, so outside Save mode nothing is
		// done on disk.
		if (stubProperties.Mode != StubMode.Save)
		{
			throw new ApplicationException($"Unable to save jsonstub '{hostInfo.Hostname}_{stubCommand}' because current stub Mode doesn't allow it.");
		}
		string folder = EnsureStubFolder(hostInfo);
		string text = JsonConvert.SerializeObject(value);
		File.WriteAllText(MakeFilename(folder, stubCommand), text);
	}

	/// <summary>
	/// Example: folder "X" and command "getPorts" give "X" plus the platform separator plus
	/// "getPorts.data". Saving the same command again replaces that file.
	/// </summary>
	public string MakeFilename(string folder, string stubCommand)
	{
		return Path.Combine(folder, stubCommand + ".data");
	}
	private string EnsureStubFolder(HostInfo hostInfo)
	{
		return _stubService.EnsureStubFolder(hostInfo, "mlnxjson");
	}
}
