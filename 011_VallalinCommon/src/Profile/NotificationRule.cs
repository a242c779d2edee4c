/*
 * Pairs a rule text with an optional minimum duration in minutes.
 */
namespace Vallalin.Common.Profile
{
    public class NotificationRule
    {
        public string Rule { get; set; }

        public int? MinDurationInMinutes { get; set; }
    }
}
