/*
 * Supplies the channel name string for changes to the dynamic compensation settings.
 */
namespace Vallalin.Dal.Redis
{
    public static class DynamicCompensationSettingsNotificationChannels
    {
        public static string SettingsChanged = "dynamicCompensationSettingsChanged";
    }
}
