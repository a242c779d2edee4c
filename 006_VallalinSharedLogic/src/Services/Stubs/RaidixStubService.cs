/*
 * Stores and replays Raidix JSON responses, one .data file per command under a "raidix" subfolder.
 * This class builds that subfolder from StubService.GetFolder and creates it itself, instead of
 * asking StubService to ensure it. Reads and writes share MakeFilename. Saving requires Save mode,
 * and reading does not check the mode.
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

public class RaidixStubService
{
	private readonly StubService _stubService;
	private StubProperties stubProperties;
	private ConfigService _configService;
	private ILog _log = LogManager.GetLogger(typeof(RaidixStubService));
	
	public RaidixStubService(ConfigService configService, StubService stubService)
	{
		_stubService = stubService;
		_configService = configService;
		stubProperties = configService.StubProps;
	}
	
	// команда должна быть уникальна внутри файлов json'ов этого jsonstub'а, иначе их содержимое перезатрется.
	public string MakeFilename(string folder, string stubCommand)
	{
		return Path.Combine(folder, stubCommand + ".data");
	}
	
	/// <summary>
	/// Считать данные из файла.
	/// </summary>
	public JToken ReadData(HostInfo hostInfo, string stubCommand)
	{
		// Resolving the folder creates the raidix directory if it is absent, even when the
		// requested file then turns out to be missing.
		string folder = EnsureStubFolder(hostInfo);
		string file = MakeFilename(folder, stubCommand);
		
		if (!File.Exists(file))
		{
			// A missing file is logged and returns null rather than throwing.
			_log.Error("json stub data for raidix missing");
			return null;
		}
		
		var contentsString = File.ReadAllText(file);
		var content = (JToken)JsonConvert.DeserializeObject(contentsString);
		return content;
	}

	/// <summary>
	/// Сохранить данные в файл.
	/// </summary>
	public void SaveData(HostInfo hostInfo, string stubCommand, JToken value)
	{
		// The check comes before folder creation, so outside Save mode no directory is made.
		if (stubProperties.Mode != StubMode.Save)
		{
			throw new ApplicationException($"Unable to save jsonstub because current stub Mode doesn't allow it.");
		}
		
		string folder = EnsureStubFolder(hostInfo);
		var str = JsonConvert.SerializeObject(value);
		File.WriteAllText(MakeFilename(folder, stubCommand), str);
	}

	private string EnsureStubFolder(HostInfo hostInfo)
	{
		// Example: if GetFolder returns "stubs/host1", the result is "stubs/host1" plus the
		// separator plus "raidix". Directory.CreateDirectory also creates any missing parent
		// directories.
		string folder = Path.Combine(_stubService.GetFolder(hostInfo), "raidix");
		if (Directory.Exists(folder))
			return folder;
		Directory.CreateDirectory(folder);
		return folder;
	}
}
