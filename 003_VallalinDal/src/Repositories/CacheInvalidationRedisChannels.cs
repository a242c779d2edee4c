/*
 * Defines the channel names used for cache-invalidation messages, one string per kind of change:
 * host configuration, maintenance, hosts, device models, catalog, backup restore and parameter
 * sets.
 */
namespace Vallalin.Dal.Repositories;

public static class CacheInvalidationRedisChannels
{
    public static readonly string HostConfigurationChanged = "eventHostsConfigurationChanged";
    public static readonly string HostMaintenance = "eventHostsMaintenance";
    public static readonly string HostAddedOrUpdated = "eventHostAddedOrUpdated";
    public static readonly string DeviceModelDatabaseUpdated = "deviceModelDatabaseUpdated";
    public static readonly string CatalogChanged = "catalogChanged";
    public static string BackupRestore = "backupRestore";
    public static string ParameterSetChanged = "parameterSetChanged";
}
