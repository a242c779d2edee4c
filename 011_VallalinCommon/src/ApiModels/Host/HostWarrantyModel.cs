/*
 * Holds a host's warranty plan, optional start and finish dates, and two flags, call-home and
 * warranty, each with a text reason for being disabled.
 */
using System;

namespace Vallalin.Common.ApiModels.Host
{
    public class HostWarrantyModel
    {
        public string WarrantyPlan { get; set; }

        public DateTime? WarrantyStartDate { get; set; }

        public DateTime? WarrantyFinishDate { get; set; }

        public bool CallHomeEnabled { get; set; }

        public string CallHomeDisabledReason { get; set; }

        public bool WarrantyEnabled { get; set; }

        public string WarrantyDisabledReason { get; set; }
    }
}
