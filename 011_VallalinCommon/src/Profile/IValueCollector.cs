using System.Threading.Tasks;
using Vallalin.Common.Types;

namespace Vallalin.Common.Profile;

public interface IValueCollector
{
    /// <summary>
    /// Set ignoreCache to skip the cache. ClearCache clears one host.
    /// </summary>
    Task<object> CollectValue( VariableInfo variable, HostInfo hostInfo, bool ignoreCache = false );
    void ClearCache( string hostName );
}
