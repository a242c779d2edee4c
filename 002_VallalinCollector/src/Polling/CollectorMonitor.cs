/*
 * Sends the systemd watchdog keep-alive on behalf of all collector instances together. Each call
 * to NotifyCollectorInstanceIsWorking counts one report, and only every Nth report reaches
 * sd_notify, where N is the instance count.
 */
using log4net;
using System;
using System.Runtime.InteropServices;

namespace Vallalin.Collector.Polling
{
    internal class CollectorMonitor
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(CollectorMonitor));

        /// <summary>
        /// Set through SetNumberOfCollectorInstances, which also records the platform; until that
        /// call, _isWindows stays false.
        /// </summary>
        private int _numCollectors = 1;
        private int _notifyId = 0;
        object _lock = new object();
        private bool _isWindows;

        [DllImport("libsystemd.so.0")]
        public static extern int sd_notify(int unset_environment, string state);

        public void SetNumberOfCollectorInstances(int collectorNumber)
        {
            _numCollectors = collectorNumber;
            _isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        }

        public void NotifyCollectorInstanceIsWorking()
        {
            //wee do not notify on windows!
            if (!_isWindows)
            {
                lock (_lock)
                {
                    _notifyId++;
                    // With 3 collectors, the first two calls return early and the third resets the
                    // count to 0 and notifies.
                    if (_notifyId < _numCollectors)
                    {
                        return;
                    }

                    _notifyId = 0;
                    try
                    {
                        NotifySystemdWeAreAlive();
                    }
                    catch (Exception ex)
                    {
                        _log.Warn($"error in sd_notify", ex);
                    }
                }
            }
        }

        private void NotifySystemdWeAreAlive()
        {
            _log.Debug($"NotifySystemdWeAreAlive()");
            sd_notify(0, $"WATCHDOG=1");
        }
    }
}
