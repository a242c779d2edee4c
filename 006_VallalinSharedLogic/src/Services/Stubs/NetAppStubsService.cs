/*
 * Saves and replays raw NetApp text per subsystem, one .data file per subsystem in the host's
 * "netapp" stub folder, with no JSON processing. Reading needs no particular mode, and saving
 * needs Save mode. The file name depends only on folder and subsystem; hostInfo.NetappSystemId
 * appears only in the log and exception messages.
 */
using System;
using System.IO;
using Vallalin.Common.Services.Config;
using Vallalin.Common.Stubs;
using Vallalin.Common.Types;
using log4net;

namespace Vallalin.SharedLogic.Services.Stubs;

public class NetAppStubsService
{
	private readonly StubService _stubService;
	private readonly StubProperties _stubProperties;
	private readonly ILog _log = LogManager.GetLogger(typeof(NetAppStubsService));

	public NetAppStubsService(ConfigService configService, StubService stubService)
	{
		_stubService = stubService;
		_stubProperties = configService.StubProps;
	}

	/// <summary>
	/// Считать данные из файла.
	/// </summary>
	public string ReadData(HostInfo hostInfo, string subsystem)
	{
		string folder = EnsureStubFolder(hostInfo);
		string file = MakeFilename(folder, subsystem);

		// A missing file yields an empty string, the same result as a recording that was saved
		// empty, so the return value alone does not tell the two apart.
		if (!File.Exists(file))
		{
			_log.Error($"Netapp stub data missing for {hostInfo.Hostname}_{hostInfo.NetappSystemId}_{subsystem}");
			return "";
		}

		var content = File.ReadAllText(file);
		return content;
	}

	/// <summary>
	/// Сохранить данные в файл.
	/// </summary>
	public void SaveData(HostInfo hostInfo, string subsystem, string value)
	{
		if (_stubProperties.Mode != StubMode.Save)
		{
			throw new ApplicationException(
				$"Unable to save snmp stub '{hostInfo.Hostname}_{hostInfo.NetappSystemId}_{subsystem}' because current stub Mode doesn't allow it."
			);
		}
		string folder = EnsureStubFolder(hostInfo);
		// Writes value verbatim and replaces any earlier recording for the same subsystem.
		File.WriteAllText(MakeFilename(folder, subsystem), value);
	}

	private string MakeFilename(string folder, string subsys)
	{
		return Path.Combine(folder, subsys + ".data");
	}

	private string EnsureStubFolder(HostInfo hostInfo)
	{
		return _stubService.EnsureStubFolder(hostInfo, "netapp");
	}
}
