/*
 * Times a synchronous action with a Stopwatch and returns the elapsed duration.
 */
using System.Diagnostics;

namespace Vallalin.Common.Utils;

public class Executor
{
    public static TimeSpan ExecuteWithTiming(Action action)
    {
        Stopwatch stopwatch = new Stopwatch();
        stopwatch.Start();

        action();

        stopwatch.Stop();

        return stopwatch.Elapsed;
    }
}
