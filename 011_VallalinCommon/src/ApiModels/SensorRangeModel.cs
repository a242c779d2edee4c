/*
 * Carries a host's thresholds for one variable, identified by VarGlobalUniqueId, as JSON with
 * camelCase names: warning and critical min and max bounds in three sets (plain, Auto and Manual),
 * plus a MonitoringRule and two descriptions.
 */
using Newtonsoft.Json;
using Vallalin.Common.Enums;

namespace Vallalin.Common.ApiModels
{
    public class SensorRangeModel
    {
        /// <summary>
        /// Id and HostId are public fields, not properties; Newtonsoft still maps them through
        /// JsonProperty.
        /// </summary>
        [JsonProperty("id")]
        public int Id;

        [JsonProperty("hostId")]
        public int HostId;

        [JsonProperty("varGlobalUniqueId")]
        public string VarGlobalUniqueId { get; set; }

        /// <summary>
        /// Every bound is a nullable double, so any of them may be absent; under default Newtonsoft
        /// settings a null bound is written as JSON null.
        /// </summary>
        [JsonProperty("warningMin")]
        public double? WarningMin { get; set; }

        [JsonProperty("warningMax")]
        public double? WarningMax { get; set; }

        [JsonProperty("criticalMin")]
        public double? CriticalMin { get; set; }

        [JsonProperty("criticalMax")]
        public double? CriticalMax { get; set; }

        [JsonProperty("rule")]
        public MonitoringRule Rule { get; set; }

        [JsonProperty("varDescription")]
        public string VarDescription { get; set; }

        [JsonProperty("blockDescription")]
        public string BlockDescription { get; set; }

        /// <summary>
        /// The Auto and Manual sets mirror the four plain bounds under separate JSON names.
        /// </summary>
        [JsonProperty("warningMinAuto")]
        public double? WarningMinAuto { get; set; }

        [JsonProperty("warningMaxAuto")]
        public double? WarningMaxAuto { get; set; }

        [JsonProperty("criticalMinAuto")]
        public double? CriticalMinAuto { get; set; }

        [JsonProperty("criticalMaxAuto")]
        public double? CriticalMaxAuto { get; set; }

        [JsonProperty("warningMinManual")]
        public double? WarningMinManual { get; set; }

        [JsonProperty("warningMaxManual")]
        public double? WarningMaxManual { get; set; }

        [JsonProperty("criticalMinManual")]
        public double? CriticalMinManual { get; set; }

        [JsonProperty("criticalMaxManual")]
        public double? CriticalMaxManual { get; set; }
    }
}
