/*
 * Carries a DateTime, a time-zone name and a run mode as one settings object.
 */
using System;

namespace Vallalin.Common.ApiModels
{
    public class GeneralSettingsModel
    {
        public DateTime DateTime { get; set; }

        public string Timezone { get; set; }

        public string RunMode { get; set; }
    }
}
