/*
 * Caps how many collector tasks run at once. Initialize must run before WaitAsync or Release, and
 * each successful WaitAsync pairs with one Release.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Vallalin.Collector.Polling
{
    internal class CollectorTaskSemaphore : IDisposable
    {
        private readonly Random _random = new Random();
        private SemaphoreSlim _semaphoreSlim;

        public void Initialize(int maxConcurrentThreads)
        {
            // The initial and maximum counts match, so a Release beyond the slots acquired throws
            // SemaphoreFullException.
            _semaphoreSlim = new SemaphoreSlim(maxConcurrentThreads, maxConcurrentThreads);
        }

        public async Task WaitAsync()
        {
            // A zero timeout returns false at once when every slot is taken, so no thread stays
            // blocked between retries.
            while (!await _semaphoreSlim.WaitAsync(0))
                // Waiting to software slot become free with some random
                await Task.Delay(_random.Next(1000, 3000));
        }

        public void Release()
        {
            _semaphoreSlim.Release();
        }

        public void Dispose()
        {
            _semaphoreSlim?.Dispose();
        }
    }
}
