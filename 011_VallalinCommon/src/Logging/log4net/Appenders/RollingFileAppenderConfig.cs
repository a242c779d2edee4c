/*
 * Holds the maximum log file age in hours. The default is read once from the LogFilesMaxAgeInHours
 * app setting, or is 720 hours (30 days) when unset.
 */
using System.Configuration;

namespace Vallalin.Common.Logging.log4net.Appenders;

public static class RollingFileAppenderConfig
{
    private static int? _maxAgeInDays;
    private static readonly int MaxAgeInDaysValue = ConfigurationManager.AppSettings["LogFilesMaxAgeInHours"] != null ? int.Parse(ConfigurationManager.AppSettings["LogFilesMaxAgeInHours"]) : 720;

    public static int MaxAgeInHours
    {
        // The first read caches the configured value; a set replaces it for every later read.
        get => _maxAgeInDays ??= MaxAgeInDaysValue;

        set => _maxAgeInDays = value;
    }
}
