/*
 * Wraps a CachingFramework RedisContext with a JSON serializer to give the repositories key/value
 * get, save, exists and remove, plus pub/sub. The connection comes from the host string in
 * VallalinRedisProperties, and both operation timeouts come from app settings. The static retry
 * count is read here and used by the repository retry loops.
 */
using System;
using System.Configuration;
using CachingFramework.Redis;
using CachingFramework.Redis.Contracts;
using CachingFramework.Redis.Contracts.Providers;
using CachingFramework.Redis.Serializers;
using StackExchange.Redis;
using System.Threading.Tasks;
using Vallalin.Common.Services.Config;

namespace Vallalin.Dal.Redis
{

    public class VallalinRedisContext : IDisposable
    {
        /// <summary>
        /// Both values are read once, when the type is first used, with defaults of 5 tries and
        /// 10000 ms. A non-numeric setting makes int.Parse throw, and the type then fails to
        /// initialize.
        /// </summary>
        public static int MaxRedisTryCount = int.Parse(ConfigurationManager.AppSettings["MaxRedisTryCount"] ?? "5");
        public static int RedisTimeout = int.Parse(ConfigurationManager.AppSettings["RedisTimeout"] ?? "10000");
        private readonly RedisContext _context;
        private readonly VallalinRedisProperties _redisProperties;

        public VallalinRedisContext(VallalinRedisProperties redisRedisProperties)
        {
            _redisProperties = redisRedisProperties;
            // The host string is parsed as a StackExchange.Redis configuration string. The sync
            // and async timeouts are then overwritten with RedisTimeout, in milliseconds.
            var config = ConfigurationOptions.Parse(_redisProperties.Host);
            config.AsyncTimeout = RedisTimeout;
            config.SyncTimeout = RedisTimeout;

            _context = new RedisContext(config, new JsonSerializer());
        }

        public Task<T> Get<T>(string key)
        {
            return _context.Cache.GetObjectAsync<T>(key);
        }

        public Task Save<T>(string key, T value, TimeSpan timeout)
        {
            return _context.Cache.SetObjectAsync(key, value, timeout);
        }

        /// <summary>
        /// Expiry comes from the configured ExpireInMs. For example, 60000 gives entries a
        /// one-minute lifetime.
        /// </summary>
        public Task Save<T>(string key, T value)
        {
            return _context.Cache.SetObjectAsync(key, value, TimeSpan.FromMilliseconds(_redisProperties.ExpireInMs));
        }

        public void Pub<T>(string channel, T item)
        {
            _context.PubSub.Publish(channel, item);
        }

        public void Sub<T>(string channel, Action<T> subscriber)
        {
            _context.PubSub.Subscribe(channel, subscriber);
        }

        public bool Exist(string key)
        {
            return _context.Cache.KeyExists(key);
        }

        public Task Remove(string key)
        {
            return _context.Cache.RemoveAsync(key);
        }

        public void Dispose()
        {
            _context?.Dispose();
        }
    }
}
