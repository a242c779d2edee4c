// Replacement for the provider contracts of CachingFramework.Redis (the package is not served here):
// the cache and pub/sub members that RedisContext hands out.
namespace CachingFramework.Redis.Contracts.Providers;

public interface ICacheProvider
{
    /// <summary>The value stored under key, or default(T) when the key is missing.</summary>
    Task<T> GetObjectAsync<T>(string key);

    /// <summary>Stores value under key; the key expires after ttl.</summary>
    Task SetObjectAsync<T>(string key, T value, TimeSpan ttl);

    bool KeyExists(string key);

    Task<bool> RemoveAsync(string key);
}

public interface IPubSubProvider
{
    void Publish<T>(string channel, T item);

    /// <summary>action receives every message published on channel, deserialized to T.</summary>
    void Subscribe<T>(string channel, Action<T> action);
}
