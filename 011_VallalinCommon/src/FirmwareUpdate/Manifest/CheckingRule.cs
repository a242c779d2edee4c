/*
 * Pairs a source name with a value string, both read from manifest JSON.
 */
using Newtonsoft.Json;

namespace Vallalin.Common.FirmwareUpdate.Manifest
{
    public class CheckingRule
    {
        [JsonProperty("source")]
        public string Source;
        [JsonProperty("value")]
        public string Value;
    }
}
