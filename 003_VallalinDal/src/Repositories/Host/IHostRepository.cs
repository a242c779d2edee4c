/*
 * Host persistence covering lookups by id, Guid, serial number, IP and MAC, saves in sync and
 * async forms, hard delete alongside MarkAsDeleted and GetDeleted, and filtered lists for
 * licensing, warranty synchronization, the collector and parent-child links.
 */
using Vallalin.Dal.DB.Entities;

namespace Vallalin.Dal.Repositories.Host;

public interface IHostRepository
{
    Task<IList<HostEntity>> GetAll();

    IList<HostEntity> GetAllSync();

    Task Save(HostEntity host);

    Task SaveSafe(HostEntity host);

    void Save(IList<HostEntity> hosts);

    Task<HostEntity> FindOne(int hostId);

    Task<HostEntity> FindOneWithWarranty(int hostId);

    Task<IList<HostEntity>> Find(ISet<int> hostsIds);
    
    Task<IList<HostEntity>> FindOrAll(ISet<int> hostsIds);

    Task<IList<HostEntity>> GetAllByIntegrationAccountId(int integrationId);

    Task<HostTypeEntity> GetHostTypeByName(string hostTypeName);

    /// <summary>
    /// encryptManagementPassword defaults to false; unlike the other Save overloads, this one
    /// returns the list of hosts.
    /// </summary>
    Task<IList<HostEntity>> SaveAsync(IList<HostEntity> hosts, bool encryptManagementPassword = false);

    Task<HostEntity> Delete(int hostId);

    /// <summary>
    /// Returns a HostEntity like Delete; GetDeleted lists hosts in the marked state.
    /// </summary>
    Task<HostEntity> MarkAsDeleted(int hostId);

    Task<IList<HostEntity>> GetDeleted();

    Task<IList<HostEntity>> GetFreeJbods(ISet<string> jbodModels);

    Task<IList<HostEntity>> GetChildrenAsync(int hostId);

    /// <summary>
    /// Synchronous twin of GetAllRequireLicenseAsync.
    /// </summary>
    IList<HostEntity> GetAllRequireLicense();

    Task<IList<HostEntity>> GetAllRequireLicenseAsync();

    Task<IList<HostEntity>> GetHostsForCollector();

    Task<HostEntity> GetHostByGuid(Guid guid);

    /// <summary>
    /// Returns a list, so one serial number can match several hosts; the MAC and IP lookups
    /// likewise return lists.
    /// </summary>
    Task<IList<HostEntity>> GetBySerialNum(string serNum);

    Task<IList<HostEntity>> GetByMac(string mac);

    Task<IList<HostEntity>> GetByMac2(string mac2);

    Task<IList<HostEntity>> DeleteAll();

    Task<IList<HostEntity>> GetByIp(string ip);

    /// <summary>
    /// force defaults to false when omitted.
    /// </summary>
    Task<IList<HostEntity>> GetAllRequireWarrantySynchronizationAsync(DateTime beforeUtc, bool force = false);

    IList<HostEntity> GetLicFreeModulesFromLicChassis();

    IList<HostEntity> GetChildren(int hostId);

    Task<int> GetAllRequireLicenseInMonitoringCount();

    Task UpdateHostParametersSafe(int hostId, HostParametersUpdateInfo hostParametersUpdateInfo);
}
