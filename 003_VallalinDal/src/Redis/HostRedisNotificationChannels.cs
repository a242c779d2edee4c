/*
 * Supplies channel name strings for host added, removed, updated, force-updated and
 * reference-configuration-updated notifications.
 */
namespace Vallalin.Dal.Redis
{
    public static class HostRedisNotificationChannels
    {
        public static string HostAdded = "hostAdded";
        public static string HostRemoved = "hostRemoved";
        public static string HostUpdated = "hostUpdated";
        public static string HostUpdatedForce = "hostUpdatedForce";
        public static string HostReferenceConfigurationUpdated = "hostReferenceConfigurationUpdated";
    }
}
