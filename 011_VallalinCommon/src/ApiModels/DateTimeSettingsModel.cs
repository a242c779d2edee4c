/*
 * Groups available and current time zones, NTP settings, a DateTime and a run mode.
 */
using System;

namespace Vallalin.Common.ApiModels
{
    public class DateTimeSettingsModel
    {
        public string[] TimeZones { get; set; }

        public string CurrentTimeZone { get; set; }

        /// <summary>
        /// Starts non-null, as an empty NtpServerModel.
        /// </summary>
        public NtpServerModel NtpServer { get; set; } = new NtpServerModel();

        public DateTime DateTime { get; set; }
        public string RunMode { get; set; }
    }
}
