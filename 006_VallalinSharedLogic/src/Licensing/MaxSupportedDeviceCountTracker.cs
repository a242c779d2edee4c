using Vallalin.Common.Licensing;
using Vallalin.Dal.Redis.Repositories;
using log4net;

namespace Vallalin.SharedLogic.Licensing;

/// <summary>
/// Keeps the number of devices the licences allow: set at start-up from the licences and then from
/// every count the licence engine publishes on the MaxSupportedDeviceCount channel.
/// </summary>
public class MaxSupportedDeviceCountTracker
{
    private readonly ILog _log = LogManager.GetLogger(typeof(MaxSupportedDeviceCountTracker));
    private readonly RedisPubSubRepository _redisPubSubRepository;

    public MaxSupportedDeviceCountTracker(RedisPubSubRepository redisPubSubRepository)
    {
        _redisPubSubRepository = redisPubSubRepository;
    }

    public uint MaxSupportedDeviceCount { get; private set; }

    public void Run()
    {
        _redisPubSubRepository.Sub<uint>(LicenseRedisChannels.MaxSupportedDeviceCount, UpdateMaxSupportedDeviceCount);
    }

    public void UpdateMaxSupportedDeviceCount(uint maxSupportedDeviceCount)
    {
        MaxSupportedDeviceCount = maxSupportedDeviceCount;
        _log.Info($"Max supported device count: {maxSupportedDeviceCount}");
    }
}
