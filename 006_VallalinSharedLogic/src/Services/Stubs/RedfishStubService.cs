/*
 * Records and replays Redfish JSON responses, one .data file per request path in the host's
 * "redfish" stub folder. Read and save share MakeFilename, which turns the path into a flat file
 * name, so a response saved for a path is found again under that same path. Saving requires Save
 * mode.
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

public class RedfishStubService
{
	private readonly StubService _stubService;
	private readonly StubProperties stubProperties;
	private readonly ILog _log = LogManager.GetLogger(typeof(RedfishStubService));
	
	public RedfishStubService(ConfigService configService, StubService stubService)
	{
		_stubService = stubService;
		stubProperties = configService.StubProps;
	}
	
	public JToken ReadData(HostInfo hostInfo, string stubCommand)
	{
		string folder = EnsureStubFolder(hostInfo);
		string file = MakeFilename(folder, stubCommand);

		// A missing recording is logged with host and path and returns null.
		if (!File.Exists(file))
		{
			_log.Error("json stub data missing for " + hostInfo.Hostname + "_" + stubCommand);
			return null;
		}
		
		var contentsString = File.ReadAllText(file);
		var content = (JToken)JsonConvert.DeserializeObject(contentsString);
		return content;
	}
	
	public void SaveData(HostInfo hostInfo, string stubCommand, JToken value)
	{
		// The mode is checked before any folder or file work.
		if (stubProperties.Mode != StubMode.Save)
		{
			throw new ApplicationException(
				$"Unable to save jsonstub '{hostInfo.Hostname}_{stubCommand}' because current stub Mode doesn't allow it."
			);
		}
		string folder = EnsureStubFolder(hostInfo);
		var str = JsonConvert.SerializeObject(value);
		File.WriteAllText(MakeFilename(folder, stubCommand), str);
	}
	
	public string MakeFilename(string folder, string stubCommand)
	{
		// Slashes are replaced so a resource path stays a single file name instead of nested
		// directories. For example, "/redfish/v1/Systems" becomes "__redfish__v1__Systems.data".
		return Path.Combine(folder, stubCommand.Replace("/", "__") + ".data");
	}

	private string EnsureStubFolder(HostInfo hostInfo)
	{
		return _stubService.EnsureStubFolder(hostInfo, "redfish");
	}
}
