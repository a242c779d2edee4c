/*
 * Carries a KVM URL string under the JSON key "kvmUrl".
 */
using Newtonsoft.Json;

namespace Vallalin.Common.ApiModels
{
    public class KvmModel
    {
        [JsonProperty("kvmUrl")]
        public string KvmUrl { get; set; }
    }
}
