/*
 * Publishes cache-invalidation messages to Redis, with one channel for each kind of change. The
 * payload is empty, an id as decimal text, or a backup type name. CacheInvalidationService
 * subscribes to these channels and hands each payload to the matching cached repositories'
 * ClearCache.
 */
using Vallalin.Common.Enums;
using Vallalin.Dal.Redis.Repositories;
using Vallalin.Dal.Repositories;

namespace Vallalin.SharedLogic.Services;

public class CacheInvalidationInitiatorService
{
    private readonly RedisPubSubRepository _redisPubSubRepository;

    public CacheInvalidationInitiatorService(RedisPubSubRepository redisPubSubRepository)
    {
        _redisPubSubRepository = redisPubSubRepository;
    }

    public void NotifyHostConfigurationChanged()
    {
        _redisPubSubRepository.Pub(CacheInvalidationRedisChannels.HostConfigurationChanged, string.Empty);
    }

    public void NotifyDeviceModelsDatabaseUpdated()
    {
        _redisPubSubRepository.Pub(CacheInvalidationRedisChannels.DeviceModelDatabaseUpdated, string.Empty);
    }
    
    public void NotifyHostMaintenance()
    {
        _redisPubSubRepository.Pub(CacheInvalidationRedisChannels.HostMaintenance, string.Empty);
    }

    public void NotifyHostAddedOrUpdated(int hostId)
    {
        // The id travels as its decimal text, so host 42 is published as "42".
        _redisPubSubRepository.Pub(CacheInvalidationRedisChannels.HostAddedOrUpdated, hostId.ToString());
    }

    public void NotifyCatalogChanged(int catalogId)
    {
        _redisPubSubRepository.Pub(CacheInvalidationRedisChannels.CatalogChanged, catalogId.ToString());
    }

    public void NotifyBackupRestore(BackupType? backupType)
    {
        // The "G" format publishes the enum member's name rather than its number, and a null
        // backup type publishes a null payload.
        _redisPubSubRepository.Pub(CacheInvalidationRedisChannels.BackupRestore, backupType?.ToString("G"));
    }
}
