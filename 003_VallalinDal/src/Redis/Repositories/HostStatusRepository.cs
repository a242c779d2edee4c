/*
 * Keeps a status record per host in Redis through the shared context, keyed by the host id wrapped
 * in double quotes. Save retries only on Redis timeouts, with a growing delay, and throws once the
 * configured attempt count is used up. Exists, FindOne and Remove make a single call each.
 */
using System;
using log4net;
using StackExchange.Redis;
using System.Threading.Tasks;
using Vallalin.Dal.Redis.Data;

namespace Vallalin.Dal.Redis.Repositories
{
    public class HostStatusRepository 
    {
        private readonly VallalinRedisContext _redisContext;
        private static readonly ILog _log = LogManager.GetLogger(typeof(HostStatusRepository));

        public HostStatusRepository(VallalinRedisContext redisContext)
        {
            _redisContext = redisContext;
        }
        
        public async Task Save(HostStatusData hostStatus)
        {
            var tryCount = 0;
            var maxCount = VallalinRedisContext.MaxRedisTryCount;
            do
            {
                tryCount++;
                try
                {
                    // For Id 42 the key is the four-character string "42" with the quotes, which
                    // matches the key the other methods build from hostId. The two-argument Save
                    // applies the default ExpireInMs lifetime. Any exception other than
                    // RedisTimeoutException leaves the method at once.
                    await _redisContext.Save($"\"{hostStatus.Id.ToString()}\"", hostStatus);
                    return;
                }
                catch (RedisTimeoutException ex)
                {
                    _log.Warn($"Error with Redis timeout for save host status {hostStatus.Id}, tryCount: {tryCount}: {ex}");
                }
                // Waits 2^tryCount × 200 ms, which gives 400, 800, 1600, 3200 and 6400 ms for
                // tries one to five. This wait also runs after the last failed try, before the
                // exception. With maxCount zero or below, the do-while still makes one attempt.
                await Task.Delay((int)(Math.Pow(2, tryCount) * 200));
            } while (tryCount < maxCount);
            
            throw new ApplicationException($"Exceeded max {maxCount} trying save data to redis by save host status");
        }

        public bool Exists(int hostId)
        {
            var key = $"\"{hostId}\"";
            return _redisContext.Exist(key);
        }

        public Task<HostStatusData> FindOne(int hostId)
        {
            var key = $"\"{hostId}\"";
            return _redisContext.Get<HostStatusData>(key);
        }

        public Task Remove(int hostId)
        {
            var key = $"\"{hostId}\"";
            return _redisContext.Remove(key);
        }
    }
}
