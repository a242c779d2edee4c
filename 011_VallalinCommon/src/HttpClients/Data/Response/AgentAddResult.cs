/*
 * Reply of add-to-server plus InternalStatus, which JsonIgnore keeps out of JSON, so only the
 * client sets it, and only on failure.
 */
using System;
using Vallalin.Common.ApiModels.AgentDiscovery;
using Newtonsoft.Json;

namespace Vallalin.Common.HttpClients.Data.Response
{
    public class AgentAddResult
    {
        [JsonProperty("guid")]
        public Guid Guid {get;set;}
        [JsonProperty("result")]
        public string Result {get;set;}

        [JsonIgnore]
        public AgentAddStatus? InternalStatus { get; set; }
    }
}
