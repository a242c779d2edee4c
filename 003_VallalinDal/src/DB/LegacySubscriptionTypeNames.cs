/*
 * Names the two legacy subscription kinds, host and group, as read-only strings.
 */
namespace Vallalin.Dal.DB;

public static class LegacySubscriptionTypeNames
{
    public static readonly string Host = "host";
    public static readonly string Group = "group";
}
