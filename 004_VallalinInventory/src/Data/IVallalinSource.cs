/*
 * Contract for fetching one value for a host from a source string, with stub text and flags for
 * caching, stub mode, logging and throwing on error responses.
 */
using System.Threading.Tasks; 
using Vallalin.Common.Profile; 
using Vallalin.Common.Stubs;
using Vallalin.Common.Types;

namespace Vallalin.Inventory.Data; 
public interface IVallalinSource
{
    public Task<ReceivedData> RetrieveDataAsync(string source, string stubSource, HostInfo hostInfo,
        bool ignoreCache, StubMode stubMode, string statusSource = null, bool extendedLogging = false,
        bool throwOnError = false);
}
