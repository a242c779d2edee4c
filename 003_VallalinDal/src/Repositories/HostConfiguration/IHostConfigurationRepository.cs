/*
 * Per-host configuration entries: list by host with or without defaults, find one by host and
 * parameter id, save one or many, delete all of a host's entries, and compare a count against the
 * stored entries.
 */
using Vallalin.Dal.DB.Entities;

namespace Vallalin.Dal.Repositories.HostConfiguration;

public interface IHostConfigurationRepository
{
    Task<bool> CountIsTheSame(int hostId, int count);
    
    Task<IList<HostConfigurationEntity>> FindByHostId(int hostId, bool includeDefaults);

    Task Save(HostConfigurationEntity hostConfiguration);

    Task<HostConfigurationEntity> FindBy(int hostId, long parameterId);

    Task Save(IList<HostConfigurationEntity> hostConfigurations);

    Task DeleteByHostId(int hostId);
}
