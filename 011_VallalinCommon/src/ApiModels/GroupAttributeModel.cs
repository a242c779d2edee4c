/*
 * Holds one attribute of a group: id, name, value and type, each mapped to a camelCase JSON key.
 * The using alias makes the attribute available as JsonProperty.
 */
using JsonPropertyAttribute = Newtonsoft.Json.JsonPropertyAttribute;

namespace Vallalin.Common.ApiModels
{
    public class GroupAttributeModel
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }
    }
}
