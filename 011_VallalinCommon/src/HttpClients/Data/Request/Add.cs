/*
 * Request body for add-to-server: the shared secret and the server URL for the agent to register
 * with.
 */
using Newtonsoft.Json;

namespace Vallalin.Common.HttpClients.Data.Request
{
    public class Add
    {
        [JsonProperty("secret")]
        public string Secret { get; set; }

        [JsonProperty("serverUrl")]
        public string ServerUrl {get;set;}
    }



}
