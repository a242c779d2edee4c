/*
 * Records and replays host reachability as a lowercase "true" or "false" text file in the host's
 * "ping" stub folder. Unlike the other stub services, reading is also gated by mode: ReadData
 * throws unless the mode is Check, and SaveData throws unless it is Save. In any one mode at most
 * one of the two calls succeeds, and in other modes both throw. Both go through MakeFilename, so
 * the saved file is the one read back.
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

public class PingStubsService
{
	private readonly StubService _stubService;
	private readonly StubProperties _stubProperties;
	private readonly ILog _log = LogManager.GetLogger(typeof(PingStubsService));

	public PingStubsService(StubService stubService, ConfigService configService)
	{
		_stubService = stubService;
		_stubProperties = configService.StubProps;
	}

	/// <summary>
	/// Считать данные из файла.
	/// </summary>
	/// <param name="hostInfo"></param>
	/// <returns>true - адрес доступен; false - недоступен</returns>
	public bool ReadData(HostInfo hostInfo)
	{
		if (_stubProperties.Mode != StubMode.Check)
		{
			throw new ApplicationException($"Unable to read ping stub data for ip {hostInfo.Hostname} because current stub Mode doesn't allow it.");
		}

		string folder = EnsureStubFolder(hostInfo);
		string file = MakeFilename(folder);

		// A missing recording is logged with the full path and treated as unreachable, which is
		// the same result as a stored "false".
		if (!File.Exists(file))
		{
			_log.Error("ping stub data is missing for " + hostInfo.Hostname + $": {file}");
			return false;
		}

		string contentsString = File.ReadAllText(file);
		// Trim drops surrounding whitespace such as a trailing newline. Boolean.Parse then accepts
		// "true" or "false" in any letter case and throws FormatException for anything else, so a
		// malformed file surfaces as an exception.
		contentsString = contentsString.Trim();
		
		// Пытаемся привести значение к типу bool
		return Boolean.Parse(contentsString);
	}
	
	/// <summary>
	/// Сохранить данные в файл.
	/// </summary>
	/// <param name="hostInfo"></param>
	/// <param name="hostAvailable">true - адрес доступен; false - недоступен</param>
	public void SaveData(HostInfo hostInfo, bool hostAvailable)
	{
		if (_stubProperties.Mode != StubMode.Save)
		{
			throw new ApplicationException($"Unable to save ping stub for ip {hostInfo.Hostname} because current stub Mode doesn't allow it.");
		}
		string folder = EnsureStubFolder(hostInfo);
		// bool.ToString gives "True" or "False"; lowering it stores "true" or "false", which
		// ReadData parses back.
		string stubValue = hostAvailable.ToString().ToLower();
		File.WriteAllText(MakeFilename(folder), stubValue);
	}
	
	// Формируем имя файла: {IP}.data
	private string MakeFilename(string folder)
	{
		return Path.Combine(folder, "{IP}" + ".data");
	}

	private string EnsureStubFolder(HostInfo hostInfo)
	{
		return _stubService.EnsureStubFolder(hostInfo, "ping");
	}
}
