/*
 * Holds the maximum age, in hours, for log files.
 */
namespace Vallalin.Common.ApiModels;

public class SystemLogSettingsModel
{
    public int LogFilesMaxAgeInHours { get; set; }
}
