/*
 * Holds two on/off switches, one for email and one for Telegram notifications.
 */
namespace Vallalin.Common.ApiModels
{
    public class SystemEventSettingsModel
    {
        public bool EnableEmailNotifications { get; set; }
        
        public bool EnableTelegramlNotifications { get; set; }
    }
}
