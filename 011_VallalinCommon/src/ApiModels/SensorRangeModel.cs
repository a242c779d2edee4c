using Newtonsoft.Json;

namespace Vallalin.Common.ApiModels
{
    public class SensorRangeModel
    {
        [JsonProperty("id")]
        public int Id;

        [JsonProperty("hostId")]
        public int HostId;

        [JsonProperty("varGlobalUniqueId")]
        public string VarGlobalUniqueId { get; set; }

        [JsonProperty("warningMin")]
        public double? WarningMin { get; set; }

        [JsonProperty("warningMax")]
        public double? WarningMax { get; set; }

        [JsonProperty("criticalMin")]
        public double? CriticalMin { get; set; }

        [JsonProperty("criticalMax")]
        public double? CriticalMax { get; set; }
    }
}
