/*
 * One condition inside a ResultRule: a parse status name plus a list of return codes.
 */
using Newtonsoft.Json;

namespace Vallalin.Common.FirmwareUpdate.Manifest
{
    public class Rule
    {
        [JsonProperty("parseResult")]
        public string ParseResult { get; set; }

        [JsonProperty("returnCodes")]
        public int[] ReturnCodes { get; set; }
    }
}
