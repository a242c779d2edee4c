/*
 * Stores, reads and removes one JSON state object per host in Redis under the key
 * host_{hostId}_state. SaveSafe wraps the plain Save in the same timeout retry loop with
 * exponential delay used by the other Redis repositories. The reads and removals are single calls
 * with no retry.
 */
using Newtonsoft.Json.Linq;
using log4net;
using System;
using System.Threading.Tasks;
using StackExchange.Redis;
using Vallalin.Dal.Redis;

namespace Vallalin.Dal.Redis.Repositories
{
    public class StateJsonRedisRepository
    {
        private readonly VallalinRedisContext _redisContext;
        private static readonly ILog Log = LogManager.GetLogger(typeof(StateJsonRedisRepository));

        public StateJsonRedisRepository(VallalinRedisContext redisContext)
        {
            _redisContext = redisContext;
        }

        public async Task SaveSafe(int hostId, JObject data)
        {
            // For host 7 the key is host_7_state, the same key GetStateJson and Remove build.
            var key = $"host_{hostId}_state";
            var tryCount = 0;
            var maxCount = VallalinRedisContext.MaxRedisTryCount;
            do
            {
                tryCount++;
                try
                {
                    await Save(key, data);
                    return;
                }
                catch (RedisTimeoutException ex)
                {
                    Log.Warn($"Error with Redis timeout, tryCount: {tryCount}: {ex}");
                }

                // Delays are 400, 800, 1600, 3200 and 6400 ms for tries one to five. Only
                // RedisTimeoutException is retried.
                await Task.Delay((int)(Math.Pow(2, tryCount) * 200));
            } while (tryCount < maxCount);
            
            throw new ApplicationException($"Exceeded max {maxCount} trying save data to redis by saving data for host");
        }

        /// <summary>
        /// Takes any key and makes one attempt with the default ExpireInMs lifetime. SaveSafe calls
        /// it with the per-host key.
        /// </summary>
        public Task Save(string key, JObject data)
        {
            return _redisContext.Save(key, data);
        }

        public Task<JObject> GetStateJson(int hostId)
        {
            var key = $"host_{hostId}_state";
            return _redisContext.Get<JObject>(key);
        }

        public Task Remove(int hostId)
        {
            var key = $"host_{hostId}_state";
            return _redisContext.Remove(key);
        }
    }
}
