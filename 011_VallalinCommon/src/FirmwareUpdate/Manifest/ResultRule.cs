/*
 * Maps a matched parse status to a final update status name. DefaultResult marks the fallback used
 * when no rule matches.
 */
using Newtonsoft.Json;


namespace Vallalin.Common.FirmwareUpdate.Manifest;

public class ResultRule
{
    [JsonProperty("value")]
    public string Value { get; set; }
    [JsonProperty("defaultResult")]
    public bool DefaultResult { get; set; }
    [JsonProperty("rules")]
    public Rule[] Rules { get; set; } = System.Array.Empty<Rule>();
}
