// Replacement for CachingFramework.Redis.Serializers.JsonSerializer (the CachingFramework.Redis
// package is not served here): UTF-8 JSON through Newtonsoft.Json.
using System.Text;
using CachingFramework.Redis.Contracts;
using Newtonsoft.Json;

namespace CachingFramework.Redis.Serializers;

public class JsonSerializer : ISerializer
{
    public byte[] Serialize<T>(T value) => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));

    public T Deserialize<T>(byte[] value) =>
        value == null ? default : JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(value));
}
