/*
 * Holds a read-only collection of warranty plan ids and a Uri for WibsAddress.
 */
using System;
using System.Collections.Generic;

namespace Vallalin.Common.ApiModels
{
    public class WarrantySettingsModel
    {
        public IReadOnlyCollection<int> CallHomeWarrantyPlanIds { get; set; }
        public Uri WibsAddress { get; set; }
    }
}
