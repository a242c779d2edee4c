/*
 * Supplies the channel name string for changes to the Telegram settings.
 */
namespace Vallalin.Dal.Redis
{
    public static class TelegramSettingsNotificationChannels
    {
        public static string SettingsChanged = "telegramSettingsChanged";
    }
}
