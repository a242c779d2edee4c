/*
 * JSON shape of an inventory manifest, mapped by property name: creation date, description, the
 * VALLALIN:META section, commit id and the list of bundled tools.
 */
using Newtonsoft.Json;

namespace Vallalin.Inventory.Database
{
    public class InventoryManifest
    {
        [JsonProperty("created")]
        public string CreatedDate { get; set; }
        [JsonProperty("description")]
        public string Description { get; set; }
        [JsonProperty("VALLALIN:META")]
        public VallalinMeta VallalinMeta { get; set; }
        [JsonProperty("commitId")]
        public string CommitId { get; set; }
        [JsonProperty("tools")]
        public InventoryTool[] Tools { get; set; }
    }
}
