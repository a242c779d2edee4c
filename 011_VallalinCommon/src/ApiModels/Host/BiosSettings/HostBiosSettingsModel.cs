/*
 * Describes one BIOS setting by name, token and type string, with selectable options, an ordered
 * list and an optional selected index.
 */
using System.Collections.Generic;

namespace Vallalin.Common.ApiModels.Host.BiosSettings
{
    public class HostBiosSettingsModel
    {
        public List<SelectiveItem> SelectiveList { get; set; }

        public List<ListOrderItem> ListOrder { get; set; }

        public int? Selected { get; set; }

        public string Name { get; set; }

        public string Token { get; set; }

        public string Type { get; set; }
    }
}
