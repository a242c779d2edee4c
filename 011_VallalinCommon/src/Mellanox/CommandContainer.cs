/*
 * Holds a command batch and its execution type (default "sync"), serialized with Json.NET under
 * snake_case property names.
 */
using Newtonsoft.Json;

namespace Vallalin.Common.Mellanox
{
    public class CommandContainer
    {
        [JsonProperty("execution_type")] 
        public string ExType { get; set; } = "sync";
        [JsonProperty("commands")]
        public string[] Commands { get; set; }
    }
}
