/*
 * Lists host events and counts active errors for a host together with its JBOD and Software
 * children, and passes new events straight to the repository. Both queries first load the host's
 * children and keep only those two child types. They then add the host's own id and hand the
 * resulting id set to the event repository. Listed entities are mapped to API models.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Common.ApiModels.Host;
using Vallalin.Common.Enums;
using Vallalin.Common.Enums.Sort;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Extensions;
using Vallalin.Dal.Repositories.Host;
using Vallalin.Dal.Repositories.HostEvent;

namespace Vallalin.SharedLogic.Services;

public class HostEventService
{
    private readonly HostEventRepository _hostEventRepository;
    private readonly IHostRepository _hostRepository;
    
    public HostEventService(
        HostEventRepository hostEventRepository, IHostRepository hostRepository)
    {
        _hostEventRepository = hostEventRepository;
        _hostRepository = hostRepository;
    }

    public async Task<IEnumerable<HostEventModel>> GetHostEvents(int hostId,
        DateTime? @from, 
        DateTime? to, 
        string sensor, 
        ISet<HostStatus> status,
        HostEventsSortableColumns sortableColumn,
        SortOrder sortOrder, 
        int page, 
        int size,
        bool activeErrorsOnly)
    {
        IList<HostEntity> children = await _hostRepository.GetChildrenAsync(hostId);
        
        // The set removes duplicate ids, and the collection initializer adds the host's own id.
        // Example: host 5 with children 7 (JBOD) and 8 (another type) gives {7, 5}; with no
        // children it gives only {5}.
        ISet<int> hostIds = new HashSet<int>(children.Where(x => x.HostType.Name == HostTypeNames.JBOD || x.HostType.Name == HostTypeNames.Software).Select(x => x.Id)) { hostId };

        IList<HostEventEntity> entities = await _hostEventRepository.GetHostEvents(hostIds, from, to, sensor, status, sortableColumn, sortOrder, page, size, activeErrorsOnly);

        // ToList runs the mapping once, so enumerating the result again does not call ToModel
        // again.
        return entities.Select(x => x.ToModel()).ToList();
    }

    public async Task<int> GetHostActiveErrorsCount(int hostId)
    {
        IList<HostEntity> children = await _hostRepository.GetChildrenAsync(hostId);
    
        ISet<int> hostIds = new HashSet<int>(children.Where(x => x.HostType.Name == HostTypeNames.JBOD || x.HostType.Name == HostTypeNames.Software).Select(x => x.Id)) { hostId };

        return await _hostEventRepository.GetActiveErrorsCount(hostIds);
    }

    public Task Create(HostEventEntity hostEvent)
    {
        return _hostEventRepository.Create(hostEvent);
    }    
}
