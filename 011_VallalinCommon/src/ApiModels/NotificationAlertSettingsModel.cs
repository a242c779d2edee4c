/*
 * Holds two flags, a recipient e-mail string and an error message for alert settings.
 */
namespace Vallalin.Common.ApiModels
{
    public class 
        NotificationAlertSettingsModel
    {
        public bool NotificationAlertEnabled { get; set; }
    
        public bool WarrantySynchronizationEnabled { get; set; }

        public string NotificationAlertToEmail { get; set; }

        public string ErrorMessage { get; set; }
    }
}
