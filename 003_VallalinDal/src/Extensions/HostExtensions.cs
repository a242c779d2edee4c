/*
 * Helpers on a host: estimate the device clock from a recently measured offset, extend a
 * do-not-monitor window using network time with a local UTC fallback, and build the host's catalog
 * path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Vallalin.Common.Ntp;
using Vallalin.Common.Types;
using Vallalin.Dal.DB.Entities;

namespace Vallalin.Dal.Extensions
{
    public static class HostExtensions
    {
        public static DateTime? GetDeviceTime(this HostEntity host, DateTime nowTime)
        {
            DateTime? deviceTime = null;
            // The offset is used only if it was measured within the last 60 minutes, and
            // TimeDiffMs is then assumed to be set. Example: TimeDiffMs 1500 at now 12:00:00 gives
            // 11:59:58.5.
            if (host.DiffUpdateTime != null
                && nowTime - host.DiffUpdateTime <= TimeSpan.FromMinutes(60))
            {
                deviceTime = nowTime - TimeSpan.FromMilliseconds(host.TimeDiffMs.Value);
            }

            return deviceTime;
        }

        public static async Task TryUpdateDoNotMonitor(this HostEntity host, int doNotMonitorInMins)
        {
            if (host.DoNotMonitorDurationMins == null)
            {
                host.DoNotMonitorDurationMins = doNotMonitorInMins;
                host.DoNotMonitorStart = await Ntp.GetNetworkTime("pool.ntp.org").ConfigureAwait(false) ?? DateTime.UtcNow;
            }
            else
            {
                var utcNow = await Ntp.GetNetworkTime("pool.ntp.org").ConfigureAwait(false) ?? DateTime.UtcNow;
                // A window is only ever lengthened: a 30-minute window started 20 minutes ago
                // leaves 10, so a request of 15 restarts it as 15 from now, while a request of 5
                // leaves it as is.
                var alreadyPassedMins = (utcNow - host.DoNotMonitorStart!.Value).TotalMinutes;
                var leftOverMins = host.DoNotMonitorDurationMins - alreadyPassedMins;
                if (doNotMonitorInMins > leftOverMins)
                {
                    host.DoNotMonitorDurationMins = doNotMonitorInMins;
                    host.DoNotMonitorStart = await Ntp.GetNetworkTime("pool.ntp.org").ConfigureAwait(false) ?? DateTime.UtcNow;
                }
            }
        }

        public static string GetFullPath(this HostEntity host)
        {
            var stack = new Stack<string>();
            var sb = new StringBuilder();
            var catalog = host.Catalog;
            // Names are pushed leaf-first with the separator between them, so popping yields the
            // root first; a chain Root, A, B gives Root, separator, A, separator, B, and a host
            // without a catalog gives an empty string.
            for (; catalog != null; catalog = catalog.Parent)
            {
                stack.Push(catalog.Name);
                if (catalog.Parent != null)
                {
                    stack.Push(CatalogConstants.Separator);
                }
            }

            while (stack.Count > 0)
            {
                sb.Append(stack.Pop());
            }

            return sb.ToString();
        }
    }
}
