/*
 * Supplies the string name of the channel that announces a collector start.
 */
namespace Vallalin.Dal.Redis
{
    public static class CollectorStartedNotificationChannels
    {
        public static string CollectorStarted = "collectorStarted";
    }
}
