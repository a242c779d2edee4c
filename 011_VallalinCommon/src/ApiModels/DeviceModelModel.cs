/*
 * Describes a device model for JSON exchange: its identity, rack units and form flags, named
 * attributes, supported profiles, raw slot and block layouts, and a data-source descriptor. The
 * JSON keys are mostly camelCase. Keep each key unchanged when renaming a member, or the wire
 * format breaks.
 */
using System.Collections.Generic;
using Vallalin.Common.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JsonPropertyAttribute = Newtonsoft.Json.JsonPropertyAttribute;

namespace Vallalin.Common.ApiModels
{
    public class DeviceModelModel
    {
        [JsonProperty("id")]
        public long Id;
        [JsonProperty("name")]
        public string Name;
        [JsonProperty("description")]
        public string Description;
        [JsonProperty("units")]
        public int Units;
        [JsonProperty("hostType")]
        public string HostType;
        [JsonProperty("halfUnit")]
        public bool HalfUnit;
        [JsonProperty("blade")]
        public bool Blade;
        [JsonProperty("attributes")]
        public List<DeviceModelAttributeModel> Attributes;
        [JsonProperty("profiles")]
        public List<ProfileModel> Profiles;
        [JsonProperty("data")]
        public DeviceModelDataModel Data { get; set; }
        /// <summary>
        /// These keys use snake_case ("has_jbods", "has_software"), unlike the rest.
        /// </summary>
        [JsonProperty("has_jbods")]
        public bool HasJbods { get; set; }
        /// <summary>
        /// Slots and Blocks stay untyped JObject values, so any JSON shape passes through without
        /// being mapped to classes.
        /// </summary>
        [JsonProperty("slots")] 
        public JObject Slots { get; set; }
        [JsonProperty("blocks")] 
        public JObject Blocks { get; set; }

        [JsonProperty("formFactor")]
        public string FormFactor { get; set; }
        
        /// <summary>
        /// Nullable, so it stays null when the JSON omits the key or sends null.
        /// </summary>
        [JsonProperty("chassisType")]
        public ChassisType? ChassisType { get; set; }

        [JsonProperty("showMonitoringCard")]
        public bool ShowMonitoringCard { get; set; }
        
        [JsonProperty("has_software")]
        public bool HasSoftware { get; set; }
    }

    /// <summary>
    /// Names where a device model's data comes from. NetAppApi stays null unless the JSON supplies
    /// it.
    /// </summary>
    public class DeviceModelDataModel
    {
        [JsonProperty("dataSource")]
        public DataSource DataSource { get; set; }
        
        [JsonProperty("netAppApi")]
        public NetAppApi? NetAppApi { get; set; }
    }
}
