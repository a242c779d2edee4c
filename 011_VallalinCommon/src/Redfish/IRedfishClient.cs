/*
 * Redfish HTTP calls, where GET and SendRequestAsync return parsed JSON tokens. SendRequestAsync
 * takes any method, an optional ETag, and a flag choosing whether an error response throws.
 */
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Vallalin.Common.Redfish;

public interface IRedfishClient
{
    Task<JToken> GetDataAsync( string url, CancellationToken cancellationToken = default );
    Task PostDataAsync( string url, string json, CancellationToken cancellationToken = default );
    Task PatchDataAsync( string url, string json, CancellationToken cancellationToken = default );
    Task<JToken> SendRequestAsync( string url, string method, string json, CancellationToken cancellationToken = default, bool throwOnError = true, string etag = null );
}
