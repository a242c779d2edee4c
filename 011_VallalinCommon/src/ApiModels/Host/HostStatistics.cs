/*
 * Counts hosts as a small tree: a total, an activated part with per-status rows and a
 * not-connected count, and a deactivated part split into connected and not-connected counts.
 */
using System.Collections.Generic;
using Vallalin.Common.Enums;

namespace Vallalin.Common.ApiModels.Host
{
    public class HostStatistics
    {
        public ActivatedHostStatistics Activated { get; set; }

        public DeActivatedHostStatistics DeActivated { get; set; }

        public int TotalCount { get; set; }
    }

    public class ActivatedHostStatistics
    {
        /// <summary>
        /// Each row pairs a HostStatus with a host count.
        /// </summary>
        public IList<HostStatisticsRow> StateGroups { get; set; }

        public int NotConnectedCount { get; set; }

        public int Count { get; set; }
    }

    public class DeActivatedHostStatistics
    {
        public int ConnectedCount { get; set; }

        public int NotConnectedCount { get; set; }

        public int Count { get; set; }
    }

    public class HostStatisticsRow
    {
        public HostStatus State { get; set; }

        public int Count { get; set; }
    }
}
