/*
 * Wraps one integer duration, serialized as the JSON key "duration".
 */
using Newtonsoft.Json;

namespace Vallalin.Common.ApiModels
{
    public class DurationModel
    {
        [JsonProperty("duration")]
        public int Duration { get; set; }
    }
}
