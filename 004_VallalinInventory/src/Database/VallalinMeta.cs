using Newtonsoft.Json;

namespace Vallalin.Inventory.Database
{
    /// <summary>
    /// Read from the VALLALIN:META section of the manifest.
    /// </summary>
    public class VallalinMeta
    {
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("vallalinRequiredVersion")]
        public string RequiredVersion { get;set; }
    }
}
