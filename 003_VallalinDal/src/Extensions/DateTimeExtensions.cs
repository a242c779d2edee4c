namespace Vallalin.Dal.Extensions;

public static class DateTimeExtensions
{
    /// <summary>
    /// Times are stored in UTC and read back without a kind; such a value is marked as UTC, not
    /// shifted. A local time is converted.
    /// </summary>
    public static DateTime GetUtcTime(this DateTime dateTime)
    {
        return dateTime.Kind == DateTimeKind.Local
            ? dateTime.ToUniversalTime()
            : DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
    }
}
