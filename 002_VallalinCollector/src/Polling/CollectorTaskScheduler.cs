/*
 * Schedules collector tasks on one SequentialTimer each; the timer is the key into two maps, one
 * holding the task and one holding a single-slot SemaphoreSlim. A timer tick runs its task under
 * that semaphore and then re-arms the timer for the poll rate. TryUpdateTask and TryRemove take
 * the same semaphore, so a swap or removal does not overlap a running collection of that task.
 * Tasks are looked up by Id with a linear scan over the map.
 */
using Vallalin.Collector.Polling.CollectorTasks;
using Vallalin.Common.Threading;
using log4net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Vallalin.Collector.Polling
{
    internal class CollectorTaskScheduler
    {
        private readonly ConcurrentDictionary<SequentialTimer, ICollectorTask> _items = new();
        private readonly ConcurrentDictionary<SequentialTimer, SemaphoreSlim> _semaphores = new();
        /// <summary>
        /// Set by Initialize; it is the bound for first-run delays and the interval between runs.
        /// </summary>
        private int _pollRateInMs;
        private readonly Random _random = new();

        private readonly ILog _log = LogManager.GetLogger(typeof(CollectorTaskScheduler));

        public void Initialize(int pollRateInMs)
        {
            _pollRateInMs = pollRateInMs;
        }

        public void Load(IEnumerable<ICollectorTask> tasks)
        {
            foreach (ICollectorTask task in tasks)
            {
                Enqueue(task);
            }
        }

        public void Enqueue(ICollectorTask task, TimeSpan? timeSpan = null)
        {
            var tick = new SequentialTimer();
            _semaphores.TryAdd(tick, new SemaphoreSlim(1, 1));
            _items.TryAdd(tick, task);
            tick.Tick += OnCollectorTaskExecution;

            if (timeSpan.HasValue)
            {
                tick.ChangeTimeout(timeSpan.Value);
            }
            else
            {
                // Spreads first runs over half a poll period so tasks do not all start at once:
                // with 60000 ms, each task starts after 0 to 29999 ms. A poll rate below 2 always
                // gives 0.
                int value = _random.Next(0, _pollRateInMs / 2);
                tick.ChangeTimeout(TimeSpan.FromMilliseconds(value));
            }
        }

        public bool TryUpdateTask(ICollectorTask task, bool force = false)
        {
            bool isUpdated = false;
            var kvp = _items.FirstOrDefault(x => x.Value.Id == task.Id);

            // FirstOrDefault yields a default pair when no scheduled task has this Id; the task is
            // then not updated and false is returned.
            if (!kvp.Equals(default(KeyValuePair<SequentialTimer, ICollectorTask>)) && _semaphores.TryGetValue(kvp.Key, out SemaphoreSlim? semaphore))
            {
                try
                {
                    // Cancelling before Wait lets a forced update cut short a collection in
                    // progress instead of waiting for it to end.
                    if (force)
                    {
                        kvp.Value.Cancel();
                    }

                    _log.Debug($"Start awaiting availability for {task.Id}-{task.IpAddress}, force: {force}");
                    semaphore.Wait();
                    _log.Debug($"Finish awaiting availability for {task.Id}-{task.IpAddress}, force: {force}");
                    // Looked up again after the wait because a removal may have run in between.
                    kvp = _items.FirstOrDefault(x => x.Value.Id == task.Id);
                    if (!kvp.Equals(default(KeyValuePair<SequentialTimer, ICollectorTask>)))
                    {
                        // The new task loads its host data before it is swapped in, while ticks
                        // for this timer are still blocked.
                        task.UpdateHost().Wait();
                        
                        // TryUpdate succeeds only if the entry still holds the old task, so the
                        // old task is disposed only when it was actually replaced.
                        isUpdated = _items.TryUpdate(kvp.Key, task, kvp.Value);
                        if (isUpdated)
                        {
                            kvp.Value.Dispose();
                            // to immediately execute ICollectorTask
                            kvp.Key.ChangeTimeout(TimeSpan.Zero);
                        }
                        _log.Debug($"Finished processing task  for {kvp.Value.Id}-{kvp.Value.IpAddress}: {isUpdated}, force: {force}");
                    }
                }
                finally
                {
                    semaphore.Release();
                }
            }

            return isUpdated;
        }

        public bool TryRemove(int taskId)
        {
            bool isRemoved = false;
            var kvp = _items.FirstOrDefault(x => x.Value.Id == taskId);

            if (!kvp.Equals(default(KeyValuePair<SequentialTimer, ICollectorTask>)))
            {
                if (_semaphores.TryGetValue(kvp.Key, out var semaphore))
                {
                   // Waits for any running collection or update on this timer to finish first.
                   semaphore.Wait();
                   try
                   {
                       if (_items.TryRemove(kvp.Key, out var removedTask))
                       {
                           // The semaphore is not disposed because a queued tick or update may
                           // still hold it; those find no task and release it.
                           _semaphores.TryRemove(kvp.Key, out _);
                           kvp.Key.Tick -= OnCollectorTaskExecution;
                           kvp.Key.ChangeTimeout(Timeout.InfiniteTimeSpan);
                           kvp.Key.Dispose();
                           kvp.Value.Dispose();
                           isRemoved = true;
                       }
                   }
                   finally
                   {
                       semaphore.Release();
                   }
                }
            }

            return isRemoved;
        }

        private async Task OnCollectorTaskExecution(SequentialTimer arg)
        {
            if (_semaphores.TryGetValue(arg, out SemaphoreSlim? semaphore))
            {
                try
                {
                    await semaphore.WaitAsync();

                    // No task here means TryRemove took it while this tick waited, so nothing runs
                    // and the timer is not re-armed.
                    if (_items.TryGetValue(arg, out ICollectorTask? task))
                    {
                        try
                        {
                            await task.Run();
                        }
                        finally
                        {
                            // In finally, so a run that throws is still polled again; the interval
                            // counts from the end of a run, not from its start.
                            arg.ChangeTimeout(TimeSpan.FromMilliseconds(_pollRateInMs));
                        }
                    }
                }
                finally
                {
                    semaphore.Release();
                }
            }
        }
    }
}
