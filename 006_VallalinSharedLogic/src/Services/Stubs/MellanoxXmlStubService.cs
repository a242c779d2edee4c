/*
 * Keeps one recorded Mellanox response per host, an array of MellanoxApiResponseItem, serialized
 * as JSON into response.data inside the host's "mlnxxml" stub folder from StubService. The file
 * name is fixed, so each SaveData replaces the previous recording and ReadData returns the latest
 * one. Saving requires Save mode.
 */
using System;
using System.IO;
using Vallalin.Common.Mellanox;
using Vallalin.Common.Services.Config;
using Vallalin.Common.Stubs;
using Vallalin.Common.Types;
using Newtonsoft.Json;
using log4net;

namespace Vallalin.SharedLogic.Services.Stubs;

public class MellanoxXmlStubService
{
	private readonly StubService _stubService;
	private readonly StubProperties _stubProperties;
	private readonly ILog _log = LogManager.GetLogger(typeof(MellanoxXmlStubService));

	public MellanoxXmlStubService(ConfigService configService, StubService stubService)
	{
		_stubService = stubService;
		_stubProperties = configService.StubProps;
	}

	/// <summary>
	/// Returns null and logs an error when nothing was recorded for the host. Otherwise it
	/// deserializes the whole file as a typed MellanoxApiResponseItem array.
	/// </summary>
	public MellanoxApiResponseItem[] ReadData(HostInfo hostInfo)
	{
		string folder = EnsureStubFolder(hostInfo);
		string file = MakeFilename(folder);
		if (!File.Exists(file))
		{
			_log.Error("xml stub data missing for " + hostInfo.Hostname);
			return null;
		}
		string text = File.ReadAllText(file);
		return JsonConvert.DeserializeObject<MellanoxApiResponseItem[]>(text);
	}
	public void SaveData(HostInfo hostInfo, MellanoxApiResponseItem[] value)
	{
		// This is checked first, so outside Save mode no folder lookup or write happens.
		if (_stubProperties.Mode != StubMode.Save)
		{
			throw new ApplicationException("Unable to save xmlstub '" + hostInfo.Hostname + "' because current stub Mode doesn't allow it.");
		}
		string folder = EnsureStubFolder(hostInfo);
		string text = JsonConvert.SerializeObject(value);
		File.WriteAllText(MakeFilename(folder), text);
	}

	private string MakeFilename(string folder)
	{
		return Path.Combine(folder, "response.data"); 
	}
	private string EnsureStubFolder(HostInfo hostInfo)
	{
		return _stubService.EnsureStubFolder(hostInfo, "mlnxxml");
	}
}
