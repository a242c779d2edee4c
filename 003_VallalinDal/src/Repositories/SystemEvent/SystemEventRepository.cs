/*
 * Reads and changes system event rows through NHibernate, opening a new session from the shared
 * DbContext for each call and disposing it before returning. Queries return a sorted page, the
 * unread count, or the newest event with given codes. Read, MarkAllAsRead, MarkAllAsUnRead, Create
 * and DeleteAll each do their changes inside one transaction per call. Every entity handed back
 * passes through AdjustUtcTimeFormat, so callers see CreateDate converted to UTC.
 * SystemEventRepositoryCached wraps this class and delegates every call to it.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Common.Enums;
using Vallalin.Common.Enums.Sort;
using Vallalin.Common.Exceptions;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using Nito.AsyncEx;
using NHibernate.Linq;

namespace Vallalin.Dal.Repositories.SystemEvent;

public class SystemEventRepository : ISystemEventRepository
{
    private readonly DbContext _dbContext;

    public SystemEventRepository(DbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<IEnumerable<SystemEventEntity>> Get(
        SystemEventsSortableColumns sortColumn,
        SortOrder sortOrder,
        int page,
        int size)
    {
        using var session = _dbContext.OpenSession();
        var query = session.Query<SystemEventEntity>();
            
        // Only the five listed columns set an order; any other value leaves the query unordered
        // before paging.
        if (sortColumn == SystemEventsSortableColumns.CreateDate)
            query = sortOrder == SortOrder.Asc
                ? query.OrderBy(x => x.CreateDate)
                : query.OrderByDescending(x => x.CreateDate);
        else if (sortColumn == SystemEventsSortableColumns.InitiatorIp)
            query = sortOrder == SortOrder.Asc
                ? query.OrderBy(x => x.InitiatorIp)
                : query.OrderByDescending(x => x.InitiatorIp);
        else if (sortColumn == SystemEventsSortableColumns.Severity)
            query = sortOrder == SortOrder.Asc
                ? query.OrderBy(x => x.Severity)
                : query.OrderByDescending(x => x.Severity);
        else if (sortColumn == SystemEventsSortableColumns.Name)
            query = sortOrder == SortOrder.Asc
                ? query.OrderBy(x => x.Name)
                : query.OrderByDescending(x => x.Name);
        else if (sortColumn == SystemEventsSortableColumns.Description)
            query = sortOrder == SortOrder.Asc
                ? query.OrderBy(x => x.Description)
                : query.OrderByDescending(x => x.Description);
        // Page is zero-based: page 2 with size 10 skips 20 rows and returns rows 21 to 30, while
        // size 0 returns an empty list.
        var result = await query.Skip(page * size).Take(size)
            .ToListAsync().ConfigureAwait(false);
        result.ForEach(AdjustUtcTimeFormat);
        return result;
    }

    public async Task<int> GetCountOfUnReadEvents()
    {
        using var session = _dbContext.OpenSession();
        // The count runs in the database, so no entities are loaded.
        var result = await session.Query<SystemEventEntity>()
            .CountAsync(x => x.Read == false).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Sets the read flag on first access and returns the entity. Throws VallalinNotFoundException
    /// when the id is missing.
    /// </summary>
    public async Task<SystemEventEntity> Read(int id)
    {
        using var session = _dbContext.OpenSession();
        using var transaction = session.BeginTransaction();

        // The transaction is committed only when the flag flips from false to true; for an
        // already-read event it is disposed uncommitted, since nothing changed.
        var result = await session.Query<SystemEventEntity>()
            .FirstOrDefaultAsync(x => x.Id == id).ConfigureAwait(false);
        if (result!=null)
        {
            AdjustUtcTimeFormat(result);
            if (!result.Read)
            {
                result.Read = true;
                await session.SaveAsync(result).ConfigureAwait(false);
                await transaction.CommitAsync().ConfigureAwait(false);
            }

            return result;
        }
        throw new VallalinNotFoundException($"System event with id {id} not found");
    }

    public async Task MarkAllAsRead()
    {
        using var session = _dbContext.OpenSession();
        using var transaction = session.BeginTransaction();
        
        // All unread rows are loaded and flipped in memory, then saved in one transaction so they
        // commit together.
        var events = await session.Query<SystemEventEntity>()
            .Where(x => x.Read == false)
            .ToListAsync().ConfigureAwait(false);
            
        events.ForEach(x =>
        {
            AdjustUtcTimeFormat(x);
            x.Read = true;
        });
        
        foreach (var systemEventEntity in events)
        {
            await session.SaveAsync(systemEventEntity).ConfigureAwait(false);
        }

        await transaction.CommitAsync().ConfigureAwait(false);
    }

    public async Task<SystemEventEntity> GetLatest(ISet<SystemEventCode> codes)
    {
        // Code is compared as text, so each enum value becomes its name through the "G" format
        // before matching.
        var codesStr = codes.Select(x => x.ToString("G")).ToHashSet();
        using var session = _dbContext.OpenSession();
        // Newest first with Take(1) keeps at most one row; FirstOrDefault then gives null when no
        // row has a listed code, including when codes is empty.
        var entities = await session.Query<SystemEventEntity>()
            .Where(x => codesStr.Contains(x.Code))
            .OrderByDescending(x => x.CreateDate)
            .Take(1)
            .ToListAsync().ConfigureAwait(false);
        entities.ForEach(AdjustUtcTimeFormat);
        return entities.FirstOrDefault();
    }

    public async Task Create(SystemEventEntity entity)
    {
        using var session = _dbContext.OpenSession();
        using var transaction = session.BeginTransaction();

        await session.SaveAsync(entity).ConfigureAwait(false);
        await transaction.CommitAsync().ConfigureAwait(false);
    }

    public async Task MarkAllAsUnRead()
    {
        using var session = _dbContext.OpenSession();
        using var transaction = session.BeginTransaction();
        
        var events = await session.Query<SystemEventEntity>()
            .Where(x => x.Read == true)
            .ToListAsync().ConfigureAwait(false);
            
        events.ForEach(x =>
        {
            AdjustUtcTimeFormat(x);
            x.Read = false;
        });
        
        foreach (var systemEventEntity in events)
        {
            await session.SaveAsync(systemEventEntity).ConfigureAwait(false);
        }

        await transaction.CommitAsync().ConfigureAwait(false);
    }

    public async Task DeleteAll()
    {
        using var session = _dbContext.OpenSession();
        using var transaction = session.BeginTransaction();

        // Rows are loaded and deleted one by one in a single transaction; if a delete throws, the
        // transaction is disposed uncommitted and the rows remain.
        var events = await session.Query<SystemEventEntity>()
            .ToListAsync().ConfigureAwait(false);


        foreach (var license in events)
        {
            await session.DeleteAsync(license).ConfigureAwait(false);
        }

        await transaction.CommitAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// ToUniversalTime treats Local and Unspecified kinds as local time and shifts them by the
    /// machine's offset; a value already of Utc kind is returned unchanged.
    /// </summary>
    private static void AdjustUtcTimeFormat(SystemEventEntity entity)
    {
        entity.CreateDate = entity.CreateDate.ToUniversalTime();
    }
}
