/*
 * Groups system-wide retention limits, all in hours, for logs, host events and history data, plus
 * a switch that disables mobile host commands.
 */
namespace Vallalin.Common.ApiModels
{
    public class SystemSettingsModel
    {
        public int LogFilesMaxAgeInHours { get; set; }

        public int HostEventDurationInHours { get; set; }

        public int HostHistDataDurationInHours { get; set; }
        public bool MobileHostCommandsDisabled { get; set; }
    }
}
