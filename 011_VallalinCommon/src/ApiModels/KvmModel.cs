using FastReport.Utils.Json.Serialization;

namespace Vallalin.Common.ApiModels
{
    public class KvmModel
    {
        /// <summary>
        /// Uses the FastReport JSON attribute, not the Newtonsoft one used elsewhere, so Newtonsoft
        /// serialization does not apply this key name.
        /// </summary>
        [JsonProperty("kvmUrl", true)]
        public string KvmUrl { get; set; }
    }
}
