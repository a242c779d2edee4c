/*
 * Exposes the database connection pool size and command timeout from app settings, falling back to
 * 300 and 30 when a key is absent. Both settings are parsed once when the type initializes, and
 * each property stores the value in its nullable field on first read.
 */
using System.Configuration;

namespace Vallalin.Dal.DB;

public static class DbConfig
{
    private static readonly int MaxConnectionPoolSizeValue = ConfigurationManager.AppSettings["DbMaxConnectionPoolSize"] != null
        ? int.Parse(ConfigurationManager.AppSettings["DbMaxConnectionPoolSize"])
        : 300;
    private static readonly int DbTimeOutValue = ConfigurationManager.AppSettings["DbTimeOut"] != null
        ? int.Parse(ConfigurationManager.AppSettings["DbTimeOut"])
        : 30;
    private static int? _dbMaxConnectionPoolSize;
    private static int? _dbTimeOut;
    public static int MaxConnectionPoolSize => _dbMaxConnectionPoolSize ??= MaxConnectionPoolSizeValue;

    public static int TimeOut => _dbTimeOut ??= DbTimeOutValue;
}
