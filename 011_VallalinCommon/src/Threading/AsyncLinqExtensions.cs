/*
 * Async Select and ForEach over a sequence that start an operation for every element at once, but
 * let at most maxDegreeOfParallelism of them run their action concurrently, gated by one shared
 * semaphore per call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;

namespace Vallalin.Common.Threading;

public static class AsyncLinqExtensions
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(AsyncLinqExtensions));

    public static async Task<IEnumerable<TResult>> SelectAsync<TSource, TResult>(
        this IEnumerable<TSource> source,
        Func<TSource, Task<TResult>> action,
        int maxDegreeOfParallelism)
    {
        // The count is the concurrency limit: zero makes every WaitAsync block forever, and a
        // negative value throws here.
        var semaphore = new SemaphoreSlim(maxDegreeOfParallelism);
        try
        {
            // WhenAll returns results in source order, not completion order; each failure is
            // logged and rethrown, so the returned task faults and awaiting it throws the first
            // exception.
            return await Task.WhenAll(source.Select(async s =>
            {
                try
                {
                    await semaphore.WaitAsync().ConfigureAwait(false);
                    return await action(s).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    throw;
                }
                finally
                {
                    semaphore.Release();
                }
            })).ConfigureAwait(false);
        }
        finally
        {
            // Disposed only after WhenAll completes, when no lambda still waits on or releases the
            // semaphore.
            semaphore.Dispose();
        }
    }

    public static async Task ForEachAsync<TSource>(
        this IEnumerable<TSource> source,
        Func<TSource, Task> action,
        int maxDegreeOfParallelism)
    {
        var semaphore = new SemaphoreSlim(maxDegreeOfParallelism);
        try
        {
            // Same gating as SelectAsync, without collecting results.
            await Task.WhenAll(source.Select(async s =>
            {
                try
                {
                    await semaphore.WaitAsync().ConfigureAwait(false);
                    await action(s).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    throw;
                }
                finally
                {
                    semaphore.Release();
                }
            })).ConfigureAwait(false);
        }
        finally
        {
            semaphore.Dispose();
        }
    }
}
