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
        /// The setting is in seconds and kept to the second: 90 gives 1.5 minutes. Without the
        /// setting the default is 5 minutes.
        /// </summary>
        private static readonly double Minutes = ConfigurationManager.AppSettings["InventoryTimeOutInSeconds"] != null
            ? int.Parse(ConfigurationManager.AppSettings["InventoryTimeOutInSeconds"]!) / 60.0
            : 5;

        /// <summary>
        /// Absolute expiry computed at each call, so every Save gets a fresh deadline from its own
        /// moment.
        /// </summary>
        public static DateTimeOffset Value => DateTimeOffset.Now.AddMinutes(Minutes);
    }
}
