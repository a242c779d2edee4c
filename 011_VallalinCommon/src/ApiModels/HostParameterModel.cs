/*
 * Defines three JSON shapes for host parameters. The first is a device-model parameter with id,
 * code, name and variable id. A configuration parameter extends it with a type and an integer
 * threshold. A host configuration pairs that parameter with a host, a reference value and a
 * current value, both as text, plus optional change and last-seen times.
 */
using Vallalin.Common.Enums;
using Newtonsoft.Json;

namespace Vallalin.Common.ApiModels
{
    public class DeviceModelParameterModel
    {
        [JsonProperty("id")]
        public long Id;
        [JsonProperty("code")]
        public string Code;
        [JsonProperty("name")]
        public string Name;
        [JsonProperty("variableId")]
        public int VariableId;
    }

    public class ConfigurationParameterModel : DeviceModelParameterModel
    {
        /// <summary>
        /// The lowercase field names stay as they are; the JSON keys come from the attributes.
        /// </summary>
        [JsonProperty("type")]
        public string type;

        [JsonProperty("wrongValueThreshold")]
        public int wrongValueThreshold;
    }
    
    /// <summary>
    /// Nests the full parameter and host objects instead of their ids, and both dates are nullable.
    /// </summary>
    public class HostConfigurationModel
    {
        [JsonProperty("id")]
        public long Id;
        [JsonProperty("parameter")]
        public ConfigurationParameterModel Parameter;
        [JsonProperty("host")]
        public HostModel Host;
        [JsonProperty("referenceValue")]
        public string ReferenceValue;
        [JsonProperty("currentValue")]
        public string CurrentValue;
        [JsonProperty("changeDate")]
        public System.DateTime? ChangeDate;
        [JsonProperty("lastDate")]
        public System.DateTime? LastDate;
    }
}
