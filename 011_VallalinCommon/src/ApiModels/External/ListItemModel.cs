/*
 * One indexed item of an external API list, with its variables and two optional statuses
 * serialized under camelCase names.
 */
using System.Collections.Generic;
using Vallalin.Common.Enums;
using Newtonsoft.Json;

namespace Vallalin.Common.ApiModels.External
{
    public class ListItemModel
    {
        [JsonProperty("index")]
        public int Index { get; set; }
        [JsonProperty("variables")]
        public List<VariableModel> Variables { get; set; }
        [JsonProperty("status")]
        public HostStatus? Status { get; set; }
        [JsonProperty("inventoryStatus")]
        public HostStatus? InventoryStatus { get; set; }
    }
}
