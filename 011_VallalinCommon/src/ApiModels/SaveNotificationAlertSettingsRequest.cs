/*
 * Carries only the two flags of NotificationAlertSettingsModel, without the e-mail or error text.
 */
namespace Vallalin.Common.ApiModels
{
    public class SaveNotificationAlertSettingsRequest
    {
        public bool NotificationAlertEnabled { get; set; }
    
        public bool WarrantySynchronizationEnabled { get; set; }
    }
}
