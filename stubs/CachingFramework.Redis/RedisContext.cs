// Replacement for CachingFramework.Redis.RedisContext (the CachingFramework.Redis package is not
// served here). One StackExchange.Redis connection serves the Cache (string keys with expiry)
// and PubSub (channels) providers; values pass through the given serializer.
using CachingFramework.Redis.Contracts;
using CachingFramework.Redis.Contracts.Providers;
using StackExchange.Redis;

namespace CachingFramework.Redis;

public class RedisContext : IDisposable
{
    private readonly ConnectionMultiplexer _connection;

    public RedisContext(ConfigurationOptions configuration, ISerializer serializer)
    {
        _connection = ConnectionMultiplexer.Connect(configuration);
        Cache = new CacheProvider(_connection, serializer);
        PubSub = new PubSubProvider(_connection, serializer);
    }

    public ICacheProvider Cache { get; }

    public IPubSubProvider PubSub { get; }

    public void Dispose() => _connection.Dispose();

    private sealed class CacheProvider(ConnectionMultiplexer connection, ISerializer serializer) : ICacheProvider
    {
        private IDatabase Db => connection.GetDatabase();

        public async Task<T> GetObjectAsync<T>(string key)
        {
            var value = await Db.StringGetAsync(key).ConfigureAwait(false);
            return value.IsNull ? default : serializer.Deserialize<T>(value);
        }

        public Task SetObjectAsync<T>(string key, T value, TimeSpan ttl) =>
            Db.StringSetAsync(key, serializer.Serialize(value), ttl);

        public bool KeyExists(string key) => Db.KeyExists(key);

        public Task<bool> RemoveAsync(string key) => Db.KeyDeleteAsync(key);
    }

    private sealed class PubSubProvider(ConnectionMultiplexer connection, ISerializer serializer) : IPubSubProvider
    {
        public void Publish<T>(string channel, T item) =>
            connection.GetSubscriber().Publish(RedisChannel.Literal(channel), serializer.Serialize(item));

        public void Subscribe<T>(string channel, Action<T> action) =>
            connection.GetSubscriber().Subscribe(RedisChannel.Literal(channel),
                (_, message) => action(serializer.Deserialize<T>(message)));
    }
}
