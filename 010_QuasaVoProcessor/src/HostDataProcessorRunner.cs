/*
 * Runs host data processing on a repeating timer. Run attaches the tick handler and sets the
 * period from the RefreshRateInMs app setting, and each tick returns the task from
 * HostDataProcessor.ProcessData. Dispose detaches the handler, stops the timer with an infinite
 * timeout, then disposes it.
 */
using System;
using System.Configuration;
using System.Threading;
using System.Threading.Tasks;
using Vallalin.Common.Threading;

namespace QuasaVo.Processor
{
    internal class HostDataProcessorRunner : IDisposable
    {
        /// <summary>
        /// Without the setting the period is 60000 ms (one minute). A non-numeric value makes
        /// Int32.Parse throw the first time the class is used.
        /// </summary>
        private static readonly int RefrashRateInMs = Int32.Parse(ConfigurationManager.AppSettings["RefreshRateInMs"] ?? "60000");
        private readonly HostDataProcessor _hostDataProcessor;
        private readonly SequentialTimer _timer;

        public HostDataProcessorRunner(HostDataProcessor hostDataProcessor)
        {
            _hostDataProcessor = hostDataProcessor;
            _timer = new SequentialTimer();
        }

        public void Run()
        {
            _timer.Tick += OnTimerTick;

            _timer.ChangeTimeout(TimeSpan.FromMilliseconds(RefrashRateInMs));
        }

        public void Dispose()
        {
            _timer.Tick -= OnTimerTick;
            _timer.ChangeTimeout(Timeout.InfiniteTimeSpan);
            _timer.Dispose();
        }

        private Task OnTimerTick(SequentialTimer arg)
        {
            return _hostDataProcessor.ProcessData();
        }
    }
}
