/*
 * Records and replays SNMP values as raw text, one .data file per OID in the host's "snmp" stub
 * folder. ReadData and SaveData both pass the OID through NormalizeOid before MakeFilename, so
 * reads and writes use the same key. Saving requires Save mode, and reading has no mode check.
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

public class SnmpStubService
{
	private readonly StubService _stubService;
	private readonly StubProperties _stubProperties;
	private readonly ILog _log = LogManager.GetLogger(typeof(SnmpStubService));

	public SnmpStubService(ConfigService configService, StubService stubService)
	{
		_stubService = stubService;
		_stubProperties = configService.StubProps;
	}

	/// <summary>
	/// Считать данные из файла.
	/// </summary>
	public string ReadData(HostInfo hostInfo, string oid)
	{
		string folder = EnsureStubFolder(hostInfo);
		string file = MakeFilename(folder, NormalizeOid(oid));

		// A missing OID is logged and returned as an empty string, which cannot be told apart from
		// a stored empty value.
		if (!File.Exists(file))
		{
			_log.Error("Snmp stub data missing for " + hostInfo.Hostname + "_" + oid);
			return "";
		}

		var content = File.ReadAllText(file);
		return content;
	}

	/// <summary>
	/// Сохранить данные в файл.
	/// </summary>
	public void SaveData(HostInfo hostInfo, string oid, string value)
	{
		if (_stubProperties.Mode != StubMode.Save)
		{
			throw new ApplicationException(
				$"Unable to save snmp stub '{hostInfo.Hostname}_{oid}' because current stub Mode doesn't allow it."
			);
		}
		string folder = EnsureStubFolder(hostInfo);
		File.WriteAllText(MakeFilename(folder, NormalizeOid(oid)), value);
	}

	public string MakeFilename(string folder, string oid)
	{
		// Example: OID "1.3.6.1.2.1.1.5.0" becomes "1.3.6.1.2.1.1.5.0.data", and the dots stay in
		// the name.
		return Path.Combine(folder, oid + ".data");
	}

	private string EnsureStubFolder(HostInfo hostInfo)
	{
		return _stubService.EnsureStubFolder(hostInfo, "snmp");
	}
	
	private string NormalizeOid(string oid)
	{
		// Returns the OID unchanged, so file names use the OID exactly as the caller passed it.
		return oid;
	}
}
