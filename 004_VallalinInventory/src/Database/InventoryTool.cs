/*
 * One tool entry of the manifest: its name and install path.
 */
using Newtonsoft.Json;

namespace Vallalin.Inventory.Database
{
    public class InventoryTool
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("pathToInstall")]
        public string PathToInstall { get; set; }
    }
}
