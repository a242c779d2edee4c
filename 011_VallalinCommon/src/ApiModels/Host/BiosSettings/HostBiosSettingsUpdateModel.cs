/*
 * Bundles a password with the list of BIOS settings to apply in one request.
 */
using System.Collections.Generic;

namespace Vallalin.Common.ApiModels.Host.BiosSettings
{
    public class HostBiosSettingsUpdateModel
    {
        public string Password { get; set; }

        public List<HostBiosSettingsModel> Settings { get; set; }
    }
}
