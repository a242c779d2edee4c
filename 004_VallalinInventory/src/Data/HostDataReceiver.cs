/*
 * Routes a variable's source string to a data provider chosen by its lowercase prefix, such as
 * "ipmi:" or "snmp:", fetches the value, then fills in the result's status. Most raw runners are
 * wrapped in memory-caching decorators that the providers share, and ClearCacheForHost drops
 * per-host results from every wrapped runner. UpdateStatus may query a second provider through the
 * same prefix table to derive the status. NetApp event polling goes straight to the cached NetApp
 * runner.
 */
using Vallalin.Common.NetApp;
using Vallalin.Common.Profile;
using Vallalin.Common.ServiceInterfaces;
using Vallalin.Common.Shell;
using Vallalin.Common.Stubs;
using Vallalin.Common.Types;
using Vallalin.Inventory.Data.CommandSource;
using Vallalin.Inventory.Data.EchoSource;
using Vallalin.Inventory.Data.IpmiSource;
using Vallalin.Inventory.Data.MellanoxSource;
using Vallalin.Inventory.Data.NetAppSource;
using Vallalin.Inventory.Data.RedfishSource;
using Vallalin.Inventory.Data.RestSource;
using Vallalin.Inventory.Data.SnmpSource;
using Vallalin.Inventory.Tools;
using log4net;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Inventory.Data.NetAppFasSource;
using Vallalin.Inventory.Data.RaidixSource;

namespace Vallalin.Inventory.Data;

public class HostDataReceiver
{
    private readonly MemoryCachingIpmiClient _ipmiClient;

    private readonly MemoryCachingShellRunner _shellRunner;

    private readonly MemoryCachingNetAppRunner _netAppRunner;
    private readonly MemoryCachingNetAppFasRunner _netAppFasRunner;

    private readonly MemoryCachingRestRunner _restRunner; 
    private readonly MemoryCachingRedfishRunner _redfishRunner;
    private readonly MemoryCachingRaidixRunner _raidixRunner;

    private MemoryCachingMellanoxXmlRunner _mellanoxXmlRunner;
    private MemoryCachingMellanoxJsonRunner _mellanoxJsonRunner;
    /// <summary>
    /// Each key ends with a colon, so no key is a prefix of another and the first StartsWith match
    /// in GetData and UpdateStatus is unambiguous; for example "netappfas:x" does not start with
    /// "netapp:".
    /// </summary>
    private Dictionary<string, IVallalinSource> Sources = new Dictionary<string, IVallalinSource>();
    private readonly ILog _log = LogManager.GetLogger(typeof(HostDataReceiver));

    public HostDataReceiver(IShellRunner shellRunnerRaw, IIpmiClient ipmiClientRaw, ISnmpRunner snmpRunner, IMellanoxXmlRunner mellanoxXmlRunner, IMellanoxJsonRunner mellanoxJsonRunner, INetAppRunner netAppRunnerRaw, IRestRunner restRunner, INetAppFasRunner netAppFasRunner, IRedfishRunner redfishRunner, IRaidixRunner raidixRunner)
    {
        _netAppRunner = new MemoryCachingNetAppRunner(netAppRunnerRaw);
		_netAppFasRunner = new MemoryCachingNetAppFasRunner(netAppFasRunner);
        _ipmiClient = new MemoryCachingIpmiClient(ipmiClientRaw);
        _shellRunner = new MemoryCachingShellRunner(shellRunnerRaw);
        _mellanoxXmlRunner = new MemoryCachingMellanoxXmlRunner(mellanoxXmlRunner);
        _mellanoxJsonRunner = new MemoryCachingMellanoxJsonRunner(mellanoxJsonRunner);
        _restRunner = new MemoryCachingRestRunner(restRunner);
        _redfishRunner = new MemoryCachingRedfishRunner(redfishRunner);
        _raidixRunner = new MemoryCachingRaidixRunner(raidixRunner);

        // The IPMI provider shares the caching shell runner with the command provider below, so
        // both use the same shell cache.
        Sources.Add("ipmi:", new IpmiSourceProvider(_ipmiClient, _shellRunner));
        Sources.Add("command:", new CommandSourceProvider(_shellRunner));
        // The SNMP runner is used as given, with no caching wrapper, so ClearCacheForHost does not
        // reach it.
        Sources.Add("snmp:", new SnmpSourceProvider(snmpRunner));
        Sources.Add("mlnxxml:", new MellanoxXmlSourceProvider(_mellanoxXmlRunner));
        Sources.Add("mlnxjson:", new MellanoxJsonSourceProvider(_mellanoxJsonRunner));
        Sources.Add("netapp:", new NetAppSourceProvider(_netAppRunner));
        Sources.Add("netappfas:", new NetAppFasSourceProvider(_netAppFasRunner));
        Sources.Add("rest:", new RestSourceProvider(_restRunner));
        Sources.Add("echo:", new EchoSourceProvider());
        Sources.Add("redfish:", new RedfishSourceProvider(_redfishRunner));
        Sources.Add("raidix:", new RaidixSourceProvider(_raidixRunner));
    }

    public void ClearCacheForHost(string hostname)
    {
        // A null or empty host name is only logged, and the caches are left untouched.
        if (!string.IsNullOrEmpty(hostname))
        {
            _netAppRunner.ClearCacheForHost(hostname);
            _ipmiClient.ClearCacheForHost(hostname);
            _shellRunner.ClearCacheForHost(hostname);
            _mellanoxXmlRunner.ClearCacheForHost(hostname);
            _netAppFasRunner.ClearCacheForHost(hostname);
            _mellanoxJsonRunner.ClearCacheForHost(hostname);
            _restRunner.ClearCacheForHost(hostname);
            _redfishRunner.ClearCacheForHost(hostname);
            _raidixRunner.ClearCacheForHost(hostname);
        }
        else
        {
            _log.Warn("Attempt to clear cache for host without hostname");
        }
    }


    /// <summary>
    /// .Status field filled here for simple value source types like "Off"/"On": throws is stubbed or enter real collection as usual. statusSource also is stubbed if specified
    /// </summary>
    /// <exception cref="HostDataException"></exception>
    public async Task<ReceivedData> GetData(VariableSource source, HostInfo hostInfo, bool ignoreCache, StubMode stubMode, bool extendedLogging = false, bool throwOnError = false)
    {
        IVallalinSource provider = null;
        // Matching is done on a lowercased copy, but the provider still receives the original
        // source text.
        string srcLower = source?.Source?.ToLower();
        if (srcLower == null)
            throw new ArgumentNullException(nameof(source));
        foreach (string pk in Sources.Keys)
        {
            if (srcLower.StartsWith(pk, StringComparison.InvariantCulture))
            {
                provider = Sources[pk];
                break;
            }
        }

        // An unrecognised prefix throws HostDataException whatever throwOnError says, because it
        // is raised before the try block.
        if (provider == null) { throw new HostDataException("Unknown source type: '" + source?.Source + "'"); }

        ReceivedData res;
        try
        {
            res = await provider.RetrieveDataAsync(source.Source, source.StubSource, hostInfo,
                ignoreCache, stubMode, source.StatusSource, extendedLogging, throwOnError);
            // A null result from a provider is replaced by an empty ReceivedData, so UpdateStatus
            // can assign Status without a null check.
            if (res == null)
                res = new ReceivedData();
        }
        catch (HostDataException e) when (!throwOnError)
        {
            // When throwOnError is false, a provider's HostDataException is logged and an empty
            // result is returned, which skips the status step. Other exception types still
            // propagate.
            _log.Warn($"Cannot receive data for src {source?.Source}, host {hostInfo.Hostname} error {e}");
            return new ReceivedData();
        }

        // Status is resolved only after a successful retrieval, because the "value" mode reads the
        // value just obtained.
        await UpdateStatus(source, res, hostInfo, stubMode, extendedLogging);
        return res;
    }

    /// <summary>
    /// Only for NetApp monitoring. Don't clears NetApp cache for host
    /// </summary>
    public Task<List<NetappEventInfo>> RequestEventsAsync(HostInfo hostInfo, int lastEvent, bool extendedLogging = false)
    {
        return _netAppRunner.RequestEventsAsync(hostInfo, false, lastEvent, extendedLogging);
    }

    private async Task UpdateStatus(VariableSource source, ReceivedData res, HostInfo hostInfo, StubMode stubMode, bool extendedLogging = false)
    {
        string statusSrcLower = source.StatusSource?.ToLower();
        // Выполняем откачку только, если status не равен OK
        if (statusSrcLower is null or "ok")
        {
            // No status source, or "ok" in any letter case, marks the result OK without another
            // request.
            res.Status = "OK";
        }
        else if (statusSrcLower is "value")
        {
            // Status becomes the text of the value just fetched, or null when there is no value.
            res.Status = res?.Value?.ToString();
        }
        else if (statusSrcLower is "value_transformed")
        {
            // nop
        }
        else
        {
            // Any other status source is looked up in the same prefix table. An unknown prefix
            // returns silently and leaves Status as the provider set it.
            IVallalinSource ss = null;
            foreach (string pk in Sources.Keys)
            {
                if (statusSrcLower.StartsWith(pk, StringComparison.InvariantCulture))
                {
                    ss = Sources[pk];
                    break;
                }
            }

            if (ss == null)
                return;
            try
            {
                // The status query always passes false for ignoreCache, passes no nested status
                // source and never asks the provider to throw on error.
                ReceivedData recData = await ss.RetrieveDataAsync(source.StatusSource, source.StubStatusSource, hostInfo, false, stubMode, null, extendedLogging, false);
                // When the status provider returns an array of JSON tokens, only the first becomes
                // the status; for example ["On","Off"] yields "On".
                if (recData.Value is JToken[])
                {
                    JToken first = ((JToken[]) recData.Value).First();
                    recData.Value = first;
                    recData.OriginValue = first;
                }

                res.Status = recData.Value?.ToString();
            }
            catch (HostDataException e)
            {
                // A failed status fetch is only logged, leaving the main value and any status
                // already set unchanged.
                _log.Warn($"Cannot receive data for status source {source?.StatusSource}, host {hostInfo.Hostname} error {e}");
            }
        }
    }
}
