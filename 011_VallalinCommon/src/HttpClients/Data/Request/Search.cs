/*
 * Request body for search-agent, holding only the shared secret.
 */
using Newtonsoft.Json;

namespace Vallalin.Common.HttpClients.Data.Request
{
    public class Search
    {
        [JsonProperty("secret")]
        public string Secret { get; set; }
    }
}
