/*
 * Starts every registered collector at once and waits on all of them. It first tells the monitor
 * how many there are, so the watchdog fires once per round of reports. Because each Run loops
 * without end, the wait ends only once every collector has thrown.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Vallalin.Collector.Polling
{
    internal class CollectorsAggregator
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(CollectorsAggregator));

        private readonly ICollector[] _collectors;

        public CollectorsAggregator(IEnumerable<ICollector> collectors, CollectorMonitor collectorMonitor)
        {
            _collectors = collectors.ToArray();
            collectorMonitor.SetNumberOfCollectorInstances(_collectors.Length);
        }

        public async Task RunCollectors()
        {
            _log.DebugFormat("Starting collectors ({0})...", _collectors.Length);
            List<Task> tasks = _collectors.Select(c => c.Run()).ToList();
            await Task.WhenAll(tasks);
        }
    }
}
