/*
 * System event log: a sorted page of events, the unread count, Read by id returning the event,
 * mark all read or unread, the latest event among given codes, create, and delete all.
 */
using Vallalin.Common.Enums;
using Vallalin.Common.Enums.Sort;
using Vallalin.Dal.DB.Entities;

namespace Vallalin.Dal.Repositories.SystemEvent;

public interface ISystemEventRepository
{
    Task<IEnumerable<SystemEventEntity>> Get(SystemEventsSortableColumns sortColumn, SortOrder sortOrder, int page,
        int size);

    Task<int> GetCountOfUnReadEvents();

    Task<SystemEventEntity> Read(int id);

    Task MarkAllAsRead();
    
    Task<SystemEventEntity> GetLatest(ISet<SystemEventCode> codes);

    Task Create(SystemEventEntity entity);
    
    Task MarkAllAsUnRead();

    Task DeleteAll();
}
