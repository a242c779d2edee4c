/*
 * Supplies channel name strings for changes to the host history-data lifetime and the host
 * event-data lifetime.
 */
namespace Vallalin.Dal.Redis
{
    public static class DataLifetimeRedisNotificationChannels
    {
        public static string HostHistDataLifetimeChanged = "hostHistDataLifetimeChanged";
        public static string HostEventDataLifetimeChanged = "hostEventDataLifetimeChanged";
    }
}
