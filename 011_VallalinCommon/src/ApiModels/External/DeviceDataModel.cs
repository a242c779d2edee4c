/*
 * Carries a device's state as JSON, with camelCase names set by JsonProperty: two Guid
 * identifiers, a status, a measurement time, optional last inventory and sensor update times, and
 * a list of property blocks.
 */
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
        
        [JsonProperty("guid")]
        public Guid Guid { get; set; }

        [JsonProperty("lastInventoryUpdate")]
        public DateTime? LastInventoryUpdate { get; set; }

        [JsonProperty("lastSensorsUpdate")]
        public DateTime? LastSensorsUpdate { get; set; }

        /// <summary>
        /// Starts as an empty list, so a device without blocks serializes "blocks" as an empty
        /// array rather than null.
        /// </summary>
        [JsonProperty("blocks")]
        public List<BlockBaseModel> Blocks { get; set; } = new List<BlockBaseModel>();
    }
}
