/*
 * Records and replays NetApp FAS responses as JSON tokens, one .data file per command inside the
 * host's "netappfas" stub folder. Reads and writes share MakeFilename, so the command string is
 * the only key inside that folder. Writing is refused unless the stub mode is Save, while reading
 * has no mode check.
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

public class NetAppFasStubService
{
	private readonly StubService _stubService;
	private readonly StubProperties _stubProperties;
	private readonly ILog _log = LogManager.GetLogger(typeof(NetAppFasStubService));

	public NetAppFasStubService(ConfigService configService, StubService stubService)
	{
		_stubService = stubService;
		_stubProperties = configService.StubProps;
	}

	/// <summary>
	/// Считать данные из файла.
	/// </summary>
	public JToken ReadData(HostInfo hostInfo, string stubCommand)
	{
		string folder = EnsureStubFolder(hostInfo);
		string file = MakeFilename(folder, stubCommand);

		// A missing recording is logged with host and command and reported as null rather than as
		// an exception, so the caller decides what to do.
		if (!File.Exists(file))
		{
			_log.Error("json stub data missing for " + hostInfo.Hostname + "_" + stubCommand);
			return null;
		}

		var contentsString = File.ReadAllText(file);
		// The untyped DeserializeObject result is cast to JToken, so the file is parsed into a
		// JSON tree without any model type.
		var content = (JToken)JsonConvert.DeserializeObject(contentsString);
		return content;
	}
	
	/// <summary>
	/// Сохранить данные в файл.
	/// </summary>
	public void SaveData(HostInfo hostInfo, string stubCommand, JToken value)
	{
		// The check runs before the folder is resolved, so outside Save mode nothing is touched.
		if (_stubProperties.Mode != StubMode.Save)
		{
			throw new ApplicationException(
				$"Unable to save jsonstub '{hostInfo.Hostname}_{stubCommand}' because current stub Mode doesn't allow it."
			);
		}
		string folder = EnsureStubFolder(hostInfo);
		var str = JsonConvert.SerializeObject(value);
		File.WriteAllText(MakeFilename(folder, stubCommand), str);
	}
	
	// команда должна быть уникальна внутри файлов json'ов этого jsonstub'а, иначе их содержимое перезатрется.
	private string MakeFilename(string folder, string command)
	{
		// Example: command "volumes" gives the folder plus "volumes.data".
		return Path.Combine(folder, command + ".data");
	}

	private string EnsureStubFolder(HostInfo hostInfo)
	{
		return _stubService.EnsureStubFolder(hostInfo, "netappfas");
	}
}
