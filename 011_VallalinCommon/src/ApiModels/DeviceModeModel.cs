/*
 * Carries a device mode as one string, read from and written to the JSON key "mode".
 */
namespace Vallalin.Common.ApiModels
{
    public class DeviceModeModel
    {
        [Newtonsoft.Json.JsonProperty("mode")]
        public string Mode;
    }
}
