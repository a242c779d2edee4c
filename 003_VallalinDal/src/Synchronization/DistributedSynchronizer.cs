/*
 * Runs an action only while holding a Redis lock, using RedLock over a single connection that is
 * opened when the object is built. The lock key is tag + "_" + resource, so two callers exclude
 * each other only when both pass the same tag and resource. Reset deletes keys by tag, and Dispose
 * closes the factory and then the connection it uses.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Vallalin.Common.Services.Config;
using RedLockNet.SERedis;
using RedLockNet.SERedis.Configuration;
using StackExchange.Redis;

namespace Vallalin.Dal.Synchronization;

class DistributedSynchronizer : IDistributedSynchronizer
{
    private readonly RedLockFactory _redlockFactory;
    private readonly ConnectionMultiplexer _connection;

    public DistributedSynchronizer(VallalinRedisProperties vallalinRedisProperties)
    {
        _connection = ConnectionMultiplexer.Connect(vallalinRedisProperties.Host);
        _redlockFactory = RedLockFactory.Create(new List<RedLockMultiplexer>() { _connection });
    }

    /// <summary>
    /// Without a tag, a fresh GUID is used, so that call's key is unique. Acquisition is retried
    /// every second for up to ten minutes, and a lock taken is set to expire after ten minutes. If
    /// the lock is not acquired, the result comes from onCannotExecute, or is default(T) when that
    /// is null. The await using releases the lock even if the action throws.
    /// </summary>
    public async Task<T> Execute<T>(string resource, Func<Task<T>> action, Func<T> onCannotExecute = null, string tag = null)
    {
        T result = default(T);
        tag ??= Guid.NewGuid().ToString();
        var expiry = TimeSpan.FromMinutes(10);
        var wait = TimeSpan.FromMinutes(10);
        var retry = TimeSpan.FromSeconds(1);
        await using (var redLock = await _redlockFactory.CreateLockAsync(tag + "_" + resource, expiry, wait, retry).ConfigureAwait(false))
        {
            if (redLock.IsAcquired)
            {
                result = await action().ConfigureAwait(false);
            }
            else if (onCannotExecute != null)
            {
                result = onCannotExecute();
            }
        }

        return result;
    }

    /// <summary>
    /// A null tag deletes nothing. Otherwise every key on every endpoint that contains the tag
    /// anywhere is deleted, including keys not made by Execute.
    /// </summary>
    public async Task Reset(string tag = null)
    {
        if (tag != null)
        {
            var endpoints = _connection.GetEndPoints();
            foreach (var endpoint in endpoints)
            {
                var server = _connection.GetServer(endpoint);
                if (server != null)
                {
                    foreach (var key in server.Keys(pattern: $"*{tag}*"))
                    {
                        await _connection.GetDatabase().KeyDeleteAsync(key);
                    }
                }
            }
        }
    }
        
    public void Dispose()
    {
        _redlockFactory.Dispose();
        _connection.Dispose();
    }
}
