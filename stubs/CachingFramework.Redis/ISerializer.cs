// Replacement for CachingFramework.Redis.Contracts.ISerializer (the CachingFramework.Redis package is
// not served here): turns cached and published values into the bytes stored in Redis and back.
namespace CachingFramework.Redis.Contracts;

public interface ISerializer
{
    byte[] Serialize<T>(T value);

    T Deserialize<T>(byte[] value);
}
