/*
 * Supplies the channel name string for changes to the notification alert settings.
 */
namespace Vallalin.Dal.Redis
{
    public static class NotificationAlertSettingsNotificationChannels
    {
        public static string SettingsChanged = "notificationAlertSettingsChanged";
    }
}
