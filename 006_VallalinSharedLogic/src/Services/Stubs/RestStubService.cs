/*
 * Records and replays JSON responses keyed by host and hash in one shared "rest" folder under the
 * configured StubFolder, with no per-host subfolder and no StubService. ReadData and SaveData both
 * create that folder if it is absent and compute the path with MakeFilename. Only SaveData checks
 * that the mode is Save.
 */
using System;
using System.IO;
using Vallalin.Common.Services.Config;
using Vallalin.Common.Stubs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using log4net;

namespace Vallalin.SharedLogic.Services.Stubs;

public class RestStubService
{
	private StubProperties stubProperties;
	private ILog _log = LogManager.GetLogger(typeof(RestStubService));

	public RestStubService(ConfigService configService)
	{
		stubProperties = configService.StubProps;
	}
	
	public JToken ReadData(string host, string hash)
	{
		var folder = EnsureStubFolder();
		string file = MakeFilename(folder, host, hash);

		if (!File.Exists(file))
		{
			_log.Error("json stub data missing for " + host + "_" + hash);
			return null;
		}
		
		var contentsString = File.ReadAllText(file);
		var content = (JToken)JsonConvert.DeserializeObject(contentsString);
		return content;
	}
	
	public void SaveData(string host, string hash, JToken value)
	{
		if (stubProperties.Mode != StubMode.Save)
		{
			throw new ApplicationException(
				$"Unable to save jsonstub '{host}_{hash}' because current stub Mode doesn't allow it."
			);
		}
		var folder = EnsureStubFolder();
		var str = JsonConvert.SerializeObject(value);
		File.WriteAllText(MakeFilename(folder, host, hash), str);
	}
	
	public string MakeFilename(string folder, string host, string hash)
	{
		var cleanHost = host.Contains(':') ? host.Split(':')[0] : host;
		return $"{folder}{Path.DirectorySeparatorChar}{cleanHost}_{hash}.data";
	}

	private string EnsureStubFolder()
	{
		// The path is built by concatenating with the platform separator, and the directory is
		// created on the first read or write.
		var folder = $"{stubProperties.StubFolder}{Path.DirectorySeparatorChar.ToString()}rest";
		if (Directory.Exists(folder)) return folder;
		Directory.CreateDirectory(folder);
		return folder;
	}
}
