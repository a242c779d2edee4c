/*
 * Retry helpers for data collection. One method decides whether a host's data should be collected
 * again. Another reduces a list of status strings to one status and the position it came from. The
 * third waits before a retry, optionally with exponential growth. Status strings are compared
 * case-insensitively against HostStatus member names.
 */
using System.Linq;
using Vallalin.Common.Enums;
using Vallalin.Common.Types;
using log4net;

namespace Vallalin.Common.Utils;

public static class DynamicCompensation
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(DynamicCompensation));

    public static bool ShouldDataBeReCollected(string status, int retryCount, bool hostEnableErrorCompensation,
        bool enableErrorCompensation)
    {
        // && binds tighter than ||, so the result is (both flags on, retryCount 0 and status
        // WARNING or CRITICAL) or retryCount 1. Examples: retryCount 0 with "critical" and both
        // flags true gives true; retryCount 1 gives true whatever the flags; retryCount 2 gives
        // false.
        var result = (enableErrorCompensation && hostEnableErrorCompensation)
                     && (retryCount == 0) && (string.Equals(status, HostStatus.WARNING.ToString("G"),
                             StringComparison.InvariantCultureIgnoreCase)
                         || string.Equals(status, HostStatus.CRITICAL.ToString("G"),
                             StringComparison.InvariantCultureIgnoreCase))
                     || ((retryCount > 0) && (retryCount < 2));

        return result;
    }

    public static string CalculateStatus(List<string> statuses, out int index)
    {
        index = 0;
        string foundStatus;
        // A single entry is returned as it is, with index 0. An empty list counts zero warnings,
        // so the next branch returns "OK" with index 0.
        if (statuses.Count == 1)
        {
            foundStatus = statuses.Single();
            index = 0;
        }
        else if (statuses.Count(x => string.Equals(x, HostStatus.WARNING.ToString("G"),
                     StringComparison.InvariantCultureIgnoreCase)
                                     || string.Equals(x, HostStatus.CRITICAL.ToString("G"),
                         StringComparison.InvariantCultureIgnoreCase)) <= 1)
        {
            // At most one WARNING or CRITICAL still counts as OK. The index is the last entry
            // equal to OK, or stays 0 if there is none. Example: ["OK","WARNING","OK"] gives "OK"
            // and index 2.
            foundStatus = HostStatus.OK.ToString("G");
            for (var i = statuses.Count - 1; i > -1; i--)
            {
                if (string.Equals(HostStatus.OK.ToString("G"), statuses[i],
                        StringComparison.InvariantCultureIgnoreCase))
                {
                    index = i;
                    break;
                }
            }
        }
        else
        {
            // With two or more problems, the last entry that is not OK wins and keeps its original
            // casing, and the loop finds that same position. Example:
            // ["WARNING","OK","CRITICAL","OK"] gives "CRITICAL" and index 2. Last cannot fail
            // here, because at least two non-OK entries exist.
            foundStatus = statuses.Last(x => !string.Equals(x, HostStatus.OK.ToString("G"),
                StringComparison.InvariantCultureIgnoreCase));
            for (var i = statuses.Count - 1; i > -1; i--)
            {
                if (!string.Equals(HostStatus.OK.ToString("G"), statuses[i],
                        StringComparison.InvariantCultureIgnoreCase))
                {
                    index = i;
                    break;
                }
            }
        }

        return foundStatus;
    }

    public static Task Delay(int retryTimeoutInMs, int retryCount, Action<int> log)
    {
        // When CollectorConfig.UseExponentialDelayInRetry is set, the wait is 2^retryCount times
        // the base; a base of 500 ms with retryCount 3 gives 4000 ms. Otherwise the wait stays at
        // the base. log receives the chosen timeout before the delay starts.
        var timeout = CollectorConfig.UseExponentialDelayInRetry
            ? (int)Math.Pow(2, retryCount) * retryTimeoutInMs
            : retryTimeoutInMs;
        log(timeout);

        return Task.Delay(timeout);
    }
}
