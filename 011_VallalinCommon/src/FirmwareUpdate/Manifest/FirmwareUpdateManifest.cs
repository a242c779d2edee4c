/*
 * Maps a firmware package's JSON manifest: the target model and profiles, file names, update
 * command, and the rules FirmwareUpdateOutputParser uses to judge the command's output. When a key
 * is absent, each array defaults to empty and parallelism defaults to 1.
 */
using Newtonsoft.Json;

namespace Vallalin.Common.FirmwareUpdate.Manifest
{
    public class FirmwareUpdateManifest
    {
        /// <summary>
        /// The JSON key "smdMinVersion" differs from the property name; keep the key when renaming.
        /// </summary>
        [JsonProperty("smdMinVersion")] 
        public string VallalinMinVersion { get; set; }

        [JsonProperty("firmwareDescription")] 
        public string FirmwareDescription { get; set; }
        
        [JsonProperty("firmwareVersion")]
        public string FirmwareVersion { get; set; }

        [JsonProperty("modelName")]
        public string ModelName { get; set; }

        [JsonProperty("firmwareFile")]
        public string FirmwareFile { get; set; }

        [JsonProperty("updateCommand")]
        public string UpdateCommand { get; set; }
        
        [JsonProperty("utilFiles")]
        public string[] UtilFiles { get; set; } = System.Array.Empty<string>();

        /// <summary>
        /// The parser needs exactly one DefaultResult entry here, and also in ResultRules whenever
        /// no ResultRule matches; otherwise both statuses it returns are Fail.
        /// </summary>
        [JsonProperty("resultParseRules")]
        public ResultParseRule[] ResultParseRules { get; set; } = System.Array.Empty<ResultParseRule>();

        [JsonProperty("resultRules")]
        public ResultRule[] ResultRules { get; set; } = System.Array.Empty<ResultRule>();

        [JsonProperty("profileNames")] 
        public string[] ProfileNames { get; set; } = System.Array.Empty<string>();

        /// <summary>
        /// Kept as text, not parsed as a date.
        /// </summary>
        [JsonProperty("created")]
        public string CreatedDate { get; set; }

        /// <summary>
        /// Used when a manifest leaves out the key; the default is one.
        /// </summary>
        [JsonProperty("degreeOfParallelism")]
        public int DegreeOfParallelism { get; set; } = 1;

        [JsonProperty("needRestart")]
        public bool NeedRestart { get; set; }

        [JsonProperty("fwType")]
        public string FwType { get; set; }

        [JsonProperty("checkingRules")]
        public CheckingRule[] CheckingRules { get; set; } = System.Array.Empty<CheckingRule>();
    }
}
