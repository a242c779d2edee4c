/*
 * Gives an absolute cache expiry time, which is now plus a minute count read once from app
 * settings, or five minutes when the key is absent.
 */
using System.Configuration;

namespace Vallalin.Dal.DB;

public static class DbCacheTimeOut
{
    /// <summary>
    /// The setting is in seconds and integer division turns it into whole minutes: 90 gives 1
    /// minute and 59 gives 0, which means immediate expiry.
    /// </summary>
    private static readonly int Minutes = ConfigurationManager.AppSettings["DbCacheExpireInSeconds"] != null
        ? int.Parse(ConfigurationManager.AppSettings["DbCacheExpireInSeconds"]) / 60
        : 5;

    public static DateTimeOffset Value => DateTimeOffset.Now.AddMinutes(Minutes);
}
