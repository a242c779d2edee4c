/*
 * Supplies the channel name string for changes to the SMTP settings.
 */
namespace Vallalin.Dal.Redis
{
    public static class SmtpSettingsNotificationChannels
    {
        public static string SettingsChanged = "smtpSettingsChanged";
    }
}
