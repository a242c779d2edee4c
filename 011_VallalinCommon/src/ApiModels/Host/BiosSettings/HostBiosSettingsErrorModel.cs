/*
 * Pairs a message meant for the UI with a separate error text for logs.
 */
namespace Vallalin.Common.ApiModels.Host.BiosSettings
{
    public class HostBiosSettingsErrorModel
    {
        public string MessageForUI { get; set; }

        public string ErrorToLog { get; set; }
    }
}
