/*
 * Gives an absolute expiry for cached images, which is now plus minutes taken straight from app
 * settings, or 1440 minutes (one day) when the key is unset.
 */
using System.Configuration;

namespace Vallalin.Dal.DB;

public static class DbImageCacheTimeOut
{
    private static readonly int Minutes = ConfigurationManager.AppSettings["DbImageCacheTimeoutInMinutes"] != null
        ? int.Parse(ConfigurationManager.AppSettings["DbImageCacheTimeoutInMinutes"])
        : 1440;

    public static DateTimeOffset Value => DateTimeOffset.Now.AddMinutes(Minutes);
}
