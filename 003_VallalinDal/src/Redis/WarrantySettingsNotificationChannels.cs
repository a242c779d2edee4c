/*
 * Supplies the channel name string for changes to the warranty settings.
 */
namespace Vallalin.Dal.Redis
{
    public static class WarrantySettingsNotificationChannels
    {
        public static string SettingsChanged = "warrantySettingsChanged";
    }
}
