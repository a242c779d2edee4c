/*
 * Describes a group for JSON exchange: its name, description, id, numeric type, member host ids,
 * optional GUID and attributes. It also carries aggregate figures: how many hosts are in each
 * state, an overall status, and power and rack-unit totals.
 */
using System;
using System.Collections.Generic;
using Vallalin.Common.Enums;
using JsonPropertyAttribute = Newtonsoft.Json.JsonPropertyAttribute;

namespace Vallalin.Common.ApiModels
{
    public class GroupModel
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("id")]
        public int Id { get; set; }
        
        [JsonProperty("groupType")]
        public long GroupType { get; set; }
        
        /// <summary>
        /// Holds member hosts by integer id only, not as full host objects.
        /// </summary>
        [JsonProperty("hostIdList")]
        public List<int> HostIdList { get; set; }

        /// <summary>
        /// Nullable, so a group sent without a GUID keeps null here.
        /// </summary>
        [JsonProperty("guid")]
        public Guid? Guid { get; set; }
    
        [JsonProperty("attributes")]
        public List<GroupAttributeModel> Attributes { get; set; }
        
        /// <summary>
        /// These counters have no JsonProperty attribute, so their JSON names follow the
        /// serializer's naming settings, not the camelCase keys above.
        /// </summary>
        public int NormalCount { get; set; }
        public int WarningCount { get; set; }
        public int CriticalCount { get; set; }
        public int PowerOffCount { get; set; }
        public int NoDataCount { get; set; }
        public HostStatus Status { get; set; }
        /// <summary>
        /// Nullable, so these figures can be left unset rather than reported as zero.
        /// </summary>
        public long? MaxConsumedPowerInWatts { get; set; }
        public int? OccupiedUnits { get; set; }
        public int? FreeUnits { get; set; }
    }
}
