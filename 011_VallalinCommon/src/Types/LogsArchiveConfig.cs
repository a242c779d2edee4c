/*
 * Archive settings read once from app settings, defaulting to a 1-day interval and 3 days before
 * archiving; a non-numeric value makes int.Parse throw at type initialization.
 */
using System.Configuration;

namespace Vallalin.Common.Types;

public class LogsArchiveConfig
{
    public static readonly int DaysInterval = ConfigurationManager.AppSettings["LogsArchiveIntervalInDays"] != null ? int.Parse(ConfigurationManager.AppSettings["LogsArchiveIntervalInDays"]!) : 1;
    public static readonly int LogsLifeTimeBeforeArchiveInDays = ConfigurationManager.AppSettings["LogsLifeTimeBeforeArchiveInDays"] != null ? int.Parse(ConfigurationManager.AppSettings["LogsLifeTimeBeforeArchiveInDays"]!) : 3;
}
