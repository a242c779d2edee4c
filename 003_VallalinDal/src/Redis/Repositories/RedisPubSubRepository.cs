/*
 * Publishes to and subscribes on Redis channels through the shared context. Publishing retries on
 * Redis timeouts and throws after the configured attempt count. Subscribing is a single
 * pass-through call.
 */
using System;
using System.Threading;
using log4net;
using StackExchange.Redis;
using Vallalin.Dal.Redis;

namespace Vallalin.Dal.Redis.Repositories
{
    public class RedisPubSubRepository
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(RedisPubSubRepository));

        private readonly VallalinRedisContext _context;

        public RedisPubSubRepository(VallalinRedisContext context)
        {
            _context = context;
        }

        public void Pub<T>(string channel, T item)
        {
            var tryCount = 0;
            var maxCount = VallalinRedisContext.MaxRedisTryCount;
            do
            {
                tryCount++;
                try
                {
                    _context.Pub(channel, item);
                    return;
                }
                catch (RedisTimeoutException ex)
                {
                    Log.Warn($"Error with Redis timeout, tryCount: {tryCount}: {ex}");
                }
                // Thread.Sleep blocks the calling thread for 2^tryCount × 200 ms between tries:
                // 400 ms after the first and 6400 ms after the fifth, so the default five tries
                // sleep 12.4 s in total before throwing.
                Thread.Sleep((int)(Math.Pow(2, tryCount) * 200));
            } while (tryCount < maxCount);
            
            throw new ApplicationException($"Exceeded max {maxCount} trying save data to redis by publish event to {channel}");
        }

        /// <summary>
        /// Registers the handler with no retry, so a timeout here reaches the caller.
        /// </summary>
        public void Sub<T>(string channel, Action<T> subscriber)
        {
            _context.Sub(channel, subscriber);
        }
    }
}
