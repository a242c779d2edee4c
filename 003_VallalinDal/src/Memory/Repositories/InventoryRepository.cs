using System;
using System.Configuration;
using LazyCache;

namespace Vallalin.Dal.Memory.Repositories
{
    public class InventoryRepository
    {
        private readonly IAppCache _cache;

        public InventoryRepository(IAppCache cache)
        {
            _cache = cache;
        }

        public void Save<T>(string key, T value)
        {
            _cache.Add(key, value, InventoryTimeOut.Value);
        }

        public T Get<T>(string key)
        {
            return _cache.Get<T>(key);
        }
    }

    public static class InventoryTimeOut
    {
        /// <summary>
        /// The setting is in seconds but truncated to whole minutes: 90 gives 1 minute, and
        /// anything under 60 gives 0, expiring entries at once. Without the setting the default is
        /// 5 minutes.
        /// </summary>
        private static readonly int Minutes = ConfigurationManager.AppSettings["InventoryTimeOutInSeconds"] != null
            ? int.Parse(ConfigurationManager.AppSettings["InventoryTimeOutInSeconds"]!) / 60
            : 5;

        /// <summary>
        /// Absolute expiry computed at each call, so every Save gets a fresh deadline from its own
        /// moment.
        /// </summary>
        public static DateTimeOffset Value => DateTimeOffset.Now.AddMinutes(Minutes);
    }
}
