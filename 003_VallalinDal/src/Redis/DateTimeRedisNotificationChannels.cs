/*
 * Supplies channel name strings for a time-zone change and a date-time change.
 */
namespace Vallalin.Dal.Redis
{
    public static class DateTimeRedisNotificationChannels
    {
        public static string TimeZoneChanged = "timeZoneChanged";
        public static string DateTimeChanged = "dateTimeChanged";
    }
}
