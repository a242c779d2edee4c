/*
 * Holds one named, typed attribute of a device model, with the value kept as text.
 */
using Newtonsoft.Json;

namespace Vallalin.Common.ApiModels
{
    public class DeviceModelAttributeModel
    {
        /// <summary>
        /// Newtonsoft skips Id in both directions, so it never appears in the JSON.
        /// </summary>
        [JsonIgnore]
        public long Id;
        
        [JsonProperty("name")]
        public string Name;

        [JsonProperty("type")]
        public string Type;
        
        [JsonProperty("value")]
        public string Value;
    }
}
