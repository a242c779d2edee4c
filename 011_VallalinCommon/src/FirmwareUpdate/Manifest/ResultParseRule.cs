/*
 * Maps command output to a status name. The rule matches when every Contains string is present and
 * every NotContains string is absent. DefaultResult marks the starting value.
 */
using Newtonsoft.Json;

namespace Vallalin.Common.FirmwareUpdate.Manifest
{
    public class ResultParseRule
    {
        [JsonProperty("value")]
        public string Value { get; set; }

        [JsonProperty("defaultResult")]
        public bool DefaultResult { get; set; }

        [JsonProperty("contains")]
        public string[] Contains { get; set; } = System.Array.Empty<string>();

        [JsonProperty("notContains")]
        public string[] NotContains { get; set; } = System.Array.Empty<string>();
    }
}
