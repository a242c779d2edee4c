using System.Collections.Generic;

namespace Vallalin.Common.ApiModels
{
    public class WarrantySettingsModel
    {
        public IReadOnlyCollection<int> CallHomeWarrantyPlanIds { get; set; }
        public string WibsAddress { get; set; }
    }
}
