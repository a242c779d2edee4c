/*
 * Describes a device profile for JSON exchange: an optional id, a name, the lists of protocols,
 * commands and well-known items it supports, and its host attributes. It also carries a
 * passive-chassis flag, a checking-rules flag and the protocol used for the BMC account.
 */
using System.Collections.Generic;
using Vallalin.Common.ApiModels.Host;
using Newtonsoft.Json;

namespace Vallalin.Common.ApiModels
{
    public class ProfileModel
    {
        /// <summary>
        /// Nullable, so a profile can arrive without an id.
        /// </summary>
        [JsonProperty("id")] 
        public int? Id;
        [JsonProperty("name")] 
        public string Name;
        /// <summary>
        /// These lists are exposed as IEnumerable, so consumers can only enumerate them, not index
        /// them.
        /// </summary>
        [JsonProperty("protocols")]
        public IEnumerable<string> Protocols { get; set; }
        [JsonProperty("commands")]
        public IEnumerable<string> Commands { get; set; }
        [JsonProperty("wellKnowns")]
        public IEnumerable<string> WellKnowns { get; set; }
        /// <summary>
        /// Nullable bool, so it has three states: true, false and not set.
        /// </summary>
        [JsonProperty("passiveChassis")]
        public bool? PassiveChassis { get; set; }
        
        [JsonProperty("hostAttributes")]
        public List<HostAttributeModel> HostAttributes { get; set; }

        [JsonProperty("hasCheckingRules")]
        public bool HasCheckingRules { get; set; }
        
        [JsonProperty("bmcAccountProtocol")]
        public string BmcAccountProtocol { get; set; }
    }
}
