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
    /// <summary>
    /// The value as the source returned it, before the variable's transforms.
    /// </summary>
    Task<object> CollectOriginValue( VariableInfo variable, HostInfo hostInfo, bool ignoreCache = false );
}
