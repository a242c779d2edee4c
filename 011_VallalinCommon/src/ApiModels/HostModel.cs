/*
 * Identifies a host by integer id, name and IP text, all as JSON fields.
 */
using Newtonsoft.Json;

namespace Vallalin.Common.ApiModels
{
    public class HostModel
    {
        [JsonProperty("id")]
        public int Id;
        [JsonProperty("name")]
        public string Name;
        [JsonProperty("ip")]
        public string Ip;
    }
}
