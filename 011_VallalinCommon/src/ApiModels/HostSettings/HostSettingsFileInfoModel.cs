using System;
using Vallalin.Common.Enums;

namespace Vallalin.Common.ApiModels.HostSettings
{
    public class HostSettingsFileInfoModel
    {
        public string Name { get; set; }
        /// <summary>
        /// Names the kind (Bmc or Bios), not the settings themselves.
        /// </summary>
        public HostSettingsKind HostSettings { get; set; }
        public HostSettingLocation Location { get; set; }
        public DateTime Created { get; set; }
        public long SizeInBytes { get; set; }
    }
}
