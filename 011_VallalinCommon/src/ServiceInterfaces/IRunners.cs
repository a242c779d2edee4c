using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Vallalin.Common.Ipmi;
using Vallalin.Common.Mellanox;
using Vallalin.Common.NetApp;
using Vallalin.Common.Types;

namespace Vallalin.Common.ServiceInterfaces;

// The runners the collectors read devices through, one per kind of source. Each is implemented in
// the shared logic and wrapped by a caching decorator in the inventory.

public interface IIpmiClient
{
    List<HostIpmiSensor> GetSensorStates(HostInfo hostInfo, bool ignoreCache, string ipmiToolInterface = null, bool extendedLogging = false);
    /// <summary>
    /// Host, login and password are adjacent strings; swapping them still compiles, so pass them by
    /// name.
    /// </summary>
    string CreateCommandByType(string cmd_key, string host, string login, string password, string ipmiToolInterface = null);
    /// <summary>
    /// Takes no host or credentials: the stub command is built from the key and interface alone.
    /// </summary>
    string CreateStubCommandByType(string cmd_key, string ipmiToolInterface = null);
}

public interface ISnmpRunner
{
    string Execute(HostInfo hostInfo, string oid, bool ignoreCache, bool extendedLogging = false);
    Task<Dictionary<string, string>> ExecuteAsync(HostInfo hostInfo, List<string> oids, bool ignoreCache, bool extendedLogging = false);
}

public interface IRestRunner
{
    /// <summary>
    /// Four string parameters in a row, then command and method as strings too. Swapped arguments
    /// still compile, so pass them by name.
    /// </summary>
    JToken Execute(string hostname, string username, string password, string protocol, bool ignoreCache, string command, int hostId, string method,
        bool extendedLogging = false);
    Task<JToken> ExecuteAsync(string hostname, string username, string password, string protocol, bool ignoreCache, string command, int hostId, string method,
        bool extendedLogging = false);
}

public interface IRedfishRunner
{
    /// <summary>
    /// command and stubCommand share a type, so swapping them still compiles.
    /// </summary>
    Task<JToken> ExecuteAsync(HostInfo hostInfo, RedfishCommand command, RedfishCommand stubCommand, bool ignoreCache, bool extendedLogging = false,
        bool throwOnError = false);
}

public interface IMellanoxXmlRunner
{
    Task<MellanoxApiResponseItem[]> ExecuteAsync(HostInfo hostInfo, bool ignoreCache, MellanoxApiRequestItem[] requestItems = null, bool extendedLogging = false);
}

public interface IMellanoxJsonRunner
{
    Task<JToken> ExecuteAsync(HostInfo hostInfo, string command, string stubCommand, bool ignoreCache, bool extendedLogging = false);
}

public interface INetAppRunner
{
    Task<StorageSystemInfo> RequestSystemAsync(HostInfo hostInfo, bool ignoreCache, bool extendedLogging = false);
    Task<SystemDrivesInfo> RequestDrivesAsync(HostInfo hostInfo, bool ignoreCache, bool extendedLogging = false);
    Task<List<NetappEventInfo>> RequestEventsAsync(HostInfo hostInfo, bool ignoreCache, int lastEvent = 0, bool extendedLogging = false);
    /// <summary>
    /// Returns a Task like the others despite lacking the Async suffix.
    /// </summary>
    Task<AnyInfo> RequestAny(HostInfo hostInfo, string anyCommand, bool ignoreCache, bool extendedLogging = false);
}

public interface INetAppFasRunner
{
    Task<JToken> ExecuteAsync(HostInfo hostInfo, string command, string stubCommand, bool ignoreCache, bool extendedLogging = false);
}

public interface IRaidixRunner
{
    /// <summary>
    /// Unlike INetAppFasRunner, stubCommand comes before ignoreCache and command after it. Both are
    /// strings.
    /// </summary>
    JToken Execute(HostInfo hostInfo, string stubCommand, bool ignoreCache, string command, bool extendedLogging = false);
    Task<JToken> ExecuteAsync(HostInfo hostInfo, string stubCommand, bool ignoreCache, string command, bool extendedLogging = false);
}
