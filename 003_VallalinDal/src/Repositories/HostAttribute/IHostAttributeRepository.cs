/*
 * Host attribute store: find one by host entity and name, list profile attributes by host id, save
 * one or many, and replace profile attributes across a set of hosts in one call.
 */
using Vallalin.Dal.DB.Entities;

namespace Vallalin.Dal.Repositories.HostAttribute;

public interface IHostAttributeRepository
{
    Task<HostAttributeEntity> FindByHostAndName(HostEntity host, string name);

    Task<IList<HostAttributeEntity>> GetProfileAttributeByHostId(int hostId);

    Task Save(HostAttributeEntity hostAttribute);

    Task Save(IList<HostAttributeEntity> hostAttributes);

    Task ReplaceProfileAttributesForHosts(ISet<int> hostIds, List<HostAttributeEntity> hostAttributes);
}
