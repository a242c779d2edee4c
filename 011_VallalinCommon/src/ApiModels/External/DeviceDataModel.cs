using System;
using System.Collections.Generic;
using Vallalin.Common.Enums;
using Newtonsoft.Json;

namespace Vallalin.Common.ApiModels.External
{
    public class DeviceDataModel
    {
        [JsonProperty("uid")]
        public Guid Uid { get; set; }
        [JsonProperty("status")]
        public HostStatus Status { get; set; }
        [JsonProperty("measurementTime")]
        public DateTime MeasurementTime { get; set; }
        
        [JsonProperty("blocks")]
        public List<BlockModel> Blocks { get; set; } = new List<BlockModel>();
    }
}
