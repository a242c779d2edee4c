/*
 * Describes a BIOS settings update outcome: per-setting results, the current settings as raw JSON,
 * and two password flags.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Vallalin.Common.ApiModels.Host.BiosSettings
{
    public class HostBiosSettingsUpdateResponseModel
    {
        public List<HostBiosSettingsUpdateResultModel> Results { get; set; }

        public JToken CurrentSettings { get; set; }

        public bool RequirePassword { get; set; }

        public bool InvalidPassword { get; set; }
    }

    /// <summary>
    /// Holds one setting's result: a Token, separate texts for display and for logging, and an int
    /// status code.
    /// </summary>
    public class HostBiosSettingsUpdateResultModel
    {
        public string Token { get; set; }

        public string MessageForUI { get; set; }

        public string ErrorToLog { get; set; }

        public int StatusCode { get; set; }
    }
}
