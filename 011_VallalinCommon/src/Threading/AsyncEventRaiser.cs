/*
 * Runs each handler of an async event one at a time, awaiting each before starting the next, and
 * logs and swallows any exception so the remaining handlers still run; a null event does nothing.
 */
using System;
using System.Threading.Tasks;
using log4net;

namespace Vallalin.Common.Threading
{
    public static class AsyncEventRaiser
    {
        private static ILog Log = LogManager.GetLogger(typeof(AsyncEventRaiser));

        public static async Task SafeRaiseSequentiallyAsync<T>(
            this Func<T, Task>? @event,
            T arg)
        {
            var localEvent = @event;
            if (localEvent != null)
            {
                foreach (var @delegate in localEvent.GetInvocationList())
                {
                    try
                    {
                        // A handler that throws before returning its task is caught the same way
                        // as one whose task faults.
                        var task = ((Func<T, Task>)@delegate)(arg);
                        await task.ConfigureAwait(continueOnCapturedContext: false);
                    }
                    catch (Exception e)
                    {
                        Log.Error(e);
                    }
                }
            }
        }
    }
}
