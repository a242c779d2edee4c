/*
 * Stores and reads host events through NHibernate sessions and keeps an active flag per host and
 * parameter code. Create saves an event and, when it has a ParameterCode, first clears the flag on
 * that host's earlier flagged events for the same code; only Error or ExternalError events then
 * set the flag on themselves. GetHostEvents filters, sorts and pages events, fills each event's
 * Object display name, and converts CreateDate to UTC before returning. The remaining methods
 * count or list flagged events, clear flags for codes no longer reported, and bulk-delete rows
 * with raw SQL. Each public method opens and disposes its own session.
 */
using Vallalin.Common.Enums;
using Vallalin.Common.Enums.Sort;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using NHibernate;
using NHibernate.Linq;

namespace Vallalin.Dal.Repositories.HostEvent;

public class HostEventRepository
{
    /// <summary>
    /// Session source only; no session or entity state is kept between calls, so each method works
    /// in its own session and transaction.
    /// </summary>
    private readonly DbContext _dbContext;

    public HostEventRepository(DbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<HostEventEntity> Create(HostEventEntity hostEvent)
    {
        using (var session = _dbContext.OpenSession())
        {
            using (var transaction = session.BeginTransaction())
            {
                // Events without a ParameterCode skip flag handling and are saved as given.
                if (!string.IsNullOrEmpty(hostEvent.ParameterCode))
                {
                    // A new error replaces any earlier flagged event for the same host and code,
                    // so at most one flagged event per code results from this path.
                    if (hostEvent.GetEventType() is HostStatus.Error or HostStatus.ExternalError)
                    {
                        await MarkObsoleteInActive(session, hostEvent);
                        hostEvent.IsActiveParameterId = true;
                    }

                    // An Ok event clears earlier flags but does not set its own, so the code has
                    // no flagged event afterward.
                    if (hostEvent.GetEventType() is HostStatus.Ok)
                    {
                        await MarkObsoleteInActive(session, hostEvent);
                    }
                }

                // Saving after the deactivation, inside the same transaction, commits the old
                // flags and the new event together.
                await session.SaveAsync(hostEvent).ConfigureAwait(false);

                await transaction.CommitAsync().ConfigureAwait(false);
            }
        }

        return hostEvent;
    }

    private async Task MarkObsoleteInActive(ISession session, HostEventEntity hostEvent)
    {
        // Matches on host id, parameter code and the flag, so other codes on the same host keep
        // their flags.
        var oldActiveEvents = await session.Query<HostEventEntity>().Where(x =>
                x.Host.Id == hostEvent.Host.Id && x.ParameterCode == hostEvent.ParameterCode &&
                x.IsActiveParameterId == true)
            .ToListAsync();
        foreach (var oldActiveEvent in oldActiveEvents)
        {
            oldActiveEvent.IsActiveParameterId = false;
            // CreateDate is already UTC and is only marked as such before saving, since the entity
            // is written back with that value.
            oldActiveEvent.CreateDate = DateTime.SpecifyKind(oldActiveEvent.CreateDate, DateTimeKind.Utc);
            await session.SaveOrUpdateAsync(oldActiveEvent).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Paging is zero-based: page 2 with size 20 skips 40 rows and takes 20. An empty status set
    /// applies no status filter, and a null sensor applies no sensor filter.
    /// </summary>
    public async Task<IList<HostEventEntity>> GetHostEvents(
        ISet<int> hostIds,
        DateTime? from,
        DateTime? to,
        string? sensor,
        ISet<HostStatus> status,
        HostEventsSortableColumns sortColumn,
        SortOrder sortOrder,
        int page,
        int size,
        bool activeErrorsOnly = false
    )
    {
        // This path ignores every filter and paging argument except hostIds and sorting.
        if (activeErrorsOnly)
        {
            var activeErrors = await GetActiveErrorsOnly(hostIds, sortColumn, sortOrder).ConfigureAwait(false);
            return activeErrors;
        }

        using (var session = _dbContext.OpenSession())
        {
            var query = session.Query<HostEventEntity>().Where(x => hostIds.Contains(x.Host.Id));

            if (from.HasValue)
                query = query.Where(x => x.CreateDate >= from.Value);

            if (to.HasValue)
                query = query.Where(x => x.CreateDate <= to.Value);

            if (status.Count > 0)
                query = query.Where(x => status.Contains((HostStatus)x.Type!));

            // Both sides are lowercased and wrapped in % so the match is a case-insensitive
            // substring test; rows with a null Sensor are excluded.
            if (sensor != null)
                query = query.Where(x => x.Sensor != null &&
                                         NHibernate.Linq.SqlMethods.Like(x.Sensor.ToLowerInvariant(),
                                             string.Format("%{0}%", sensor.ToLowerInvariant())));

            // Object is computed in memory by AdjustObjectDisplayNames rather than stored, so the
            // database cannot sort by it and paging must follow the sort.
            if (sortColumn != HostEventsSortableColumns.Object)
            {
                query = AddCommonSorting(query, sortColumn, sortOrder);

                // Sorting and paging run in the database, so display names are only built for the
                // rows on the requested page.
                var hostEvents = await query.Skip(page * size).Take(size).ToListAsync().ConfigureAwait(false);

                foreach (var hostEvent in hostEvents)
                {
                    await AdjustObjectDisplayNames(hostEvent, session).ConfigureAwait(false);
                    AdjustUtcTimeFormat(hostEvent);
                }

                return hostEvents;
            }
            else
            {
                // Every matching row is loaded and gets a display name before sorting, so cost
                // grows with the full result and not the page size.
                var hostEvents = await query.ToListAsync().ConfigureAwait(false);

                foreach (var hostEvent in hostEvents)
                    await AdjustObjectDisplayNames(hostEvent, session).ConfigureAwait(false);

                hostEvents = sortOrder == SortOrder.Asc
                    ? hostEvents.OrderBy(x => x.Object).ToList()
                    : hostEvents.OrderByDescending(x => x.Object).ToList();

                var page1 = hostEvents.Skip(page * size).Take(size).ToList();
                
                // Only the returned page has its time converted, after sorting and paging are
                // done.
                foreach(var x in page1)
                    AdjustUtcTimeFormat(x);
                
                return page1;
            }
        }
    }

    /// <summary>
    /// Any column other than Date, Status or Sensor returns the query unordered, which includes
    /// Object.
    /// </summary>
    private IQueryable<HostEventEntity> AddCommonSorting(IQueryable<HostEventEntity> query,
        HostEventsSortableColumns sortColumn, SortOrder sortOrder)
    {
        if (sortColumn == HostEventsSortableColumns.Date)
            query = sortOrder == SortOrder.Asc
                ? query.OrderBy(x => x.CreateDate)
                : query.OrderByDescending(x => x.CreateDate);

        if (sortColumn == HostEventsSortableColumns.Status)
            query = sortOrder == SortOrder.Asc
                ? query.OrderBy(x => x.HostStatus)
                : query.OrderByDescending(x => x.HostStatus);

        if (sortColumn == HostEventsSortableColumns.Sensor)
            query = sortOrder == SortOrder.Asc
                ? query.OrderBy(x => x.Sensor)
                : query.OrderByDescending(x => x.Sensor);

        return query;
    }

    /// <summary>
    /// Returns all events for the hosts, newest first, with no filtering or paging.
    /// </summary>
    public async Task<IList<HostEventEntity>> GetHostEvents(ISet<int> hostIds)
    {
        using (var session = _dbContext.OpenSession())
        {
            var hostEvents = await session.Query<HostEventEntity>()
                .Where(x => hostIds.Contains(x.Host.Id))
                .OrderByDescending(x => x.CreateDate)
                .ToListAsync().ConfigureAwait(false);

            foreach (var hostEvent in hostEvents)
            {
                AdjustUtcTimeFormat(hostEvent);
            }

            return hostEvents;
        }
    }

    /// <summary>
    /// Saves every event in one transaction without the active-flag handling done by the async
    /// Create.
    /// </summary>
    public List<HostEventEntity> Create(List<HostEventEntity> hostEvents)
    {
        using (var session = _dbContext.OpenSession())
        {
            using (var transaction = session.BeginTransaction())
            {
                foreach (var hostEvent in hostEvents)
                {
                    session.Save(hostEvent);
                }

                transaction.Commit();
            }
        }

        return hostEvents;
    }

    public async Task Cleanup(DateTime timestamp)
    {
        using (var session = _dbContext.OpenSession())
        {
            using (var transaction = session.BeginTransaction())
            {
                // Removes events created strictly before the timestamp.
                var query = session.CreateSQLQuery("DELETE FROM host_event WHERE create_date < CAST(:timestamp AS timestamp)");
                // The value is sent as a string without fractional seconds and without its
                // DateTimeKind, and the database cast reads it as a plain timestamp.
                query.SetParameter("timestamp", timestamp.ToString("yyyy-MM-dd HH:mm:ss"));
                await query.ExecuteUpdateAsync().ConfigureAwait(false);
                await transaction.CommitAsync().ConfigureAwait(false);
            }
        }
    }

    public async Task Cleanup(ISet<int> hostIds)
    {
        using (var session = _dbContext.OpenSession())
        {
            using (var transaction = session.BeginTransaction())
            {
                // Deletes events of every host not in the set, keeping only the listed hosts'
                // events.
                var query = session.CreateSQLQuery("DELETE FROM host_event WHERE host_id NOT IN (:hostIds)");
                query.SetParameterList("hostIds", hostIds);
                await query.ExecuteUpdateAsync().ConfigureAwait(false);
                await transaction.CommitAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Clears the flag on this host's flagged events whose code is absent from the given set; codes
    /// still present keep their flags.
    /// </summary>
    public async Task MarkObsoleteInActive(ISet<string> activeParameterCodes, int hostId)
    {
        using (var session = _dbContext.OpenSession())
        {
            using (var transaction = session.BeginTransaction())
            {
                var hostEvents = await session.Query<HostEventEntity>()
                    .Where(x => x.IsActiveParameterId == true && !activeParameterCodes.Contains(x.ParameterCode) &&
                                x.Host.Id == hostId).ToListAsync().ConfigureAwait(false);
                hostEvents.ForEach(x => x.IsActiveParameterId = false);
                foreach (var hostEvent in hostEvents)
                {
                    hostEvent.CreateDate = DateTime.SpecifyKind(hostEvent.CreateDate, DateTimeKind.Utc);
                    await session.SaveOrUpdateAsync(hostEvent).ConfigureAwait(false);
                }

                await transaction.CommitAsync().ConfigureAwait(false);
            }
        }
    }

    private async Task<IList<HostEventEntity>> GetActiveErrorsOnly(ISet<int> hostIds,
        HostEventsSortableColumns sortColumn, SortOrder sortOrder)
    {
        // Single throws unless hostIds holds exactly one id.
        var hostId = hostIds.Single();
        using (var session = _dbContext.OpenSession())
        {
            var query = session.Query<HostEventEntity>().Where(x => x.Host.Id == hostId && x.IsActiveParameterId == true);
            query = AddCommonSorting(query, sortColumn, sortOrder);
            // Returns all flagged events for the host, with no paging, no display names and no UTC
            // conversion.
            return await query.ToListAsync();
        }
    }

    /// <summary>
    /// Counts flagged events across all given hosts in one database query.
    /// </summary>
    public async Task<int> GetActiveErrorsCount(ISet<int> hostIds)
    {
        using (var session = _dbContext.OpenSession())
        {
            var query = session.Query<HostEventEntity>()
                .Where(x => hostIds.Contains(x.Host.Id) && x.IsActiveParameterId == true);
            return await query.CountAsync();
        }
    }

    /// <summary>
    /// For a software host with a parent, the name is the parent's type and model followed by the
    /// host's own part; for example a host named A with model B gives the parent's name, then " / A
    /// - B". When the host name is empty only the model name follows the slash.
    /// </summary>
    internal static async Task AdjustObjectDisplayNames(HostEventEntity hostEvent, ISession session)
    {
        if (hostEvent.Host.Model.HostType.Name == HostTypeNames.Software && hostEvent.Host.ParentHostId.HasValue)
        {
            // The parent host is loaded with a separate query per event, so a page of software
            // events issues one query for each.
            var parentHost = await session.Query<HostEntity>()
                .FirstOrDefaultAsync(x => x.Id == hostEvent.Host.ParentHostId.Value).ConfigureAwait(false);
            var softwareObject = string.IsNullOrEmpty(hostEvent.Host.Name)
                ? hostEvent.Host.Model.Name ?? ""
                : hostEvent.Host.Name + " - " + hostEvent.Host.Model.Name;
            hostEvent.Object = GetDisplayName(parentHost) + " / " + softwareObject;
        }
        else
        {
            hostEvent.Object = GetDisplayName(hostEvent.Host);
        }
    }

    /// <summary>
    /// Type display name and model name joined by a space.
    /// </summary>
    internal static string GetDisplayName(HostEntity host)
    {
        return host.Model.HostType.DisplayName + " " + host.Model.Name;
    }

    /// <summary>
    /// ToUniversalTime leaves a Utc-kind value unchanged but treats Local or Unspecified values as
    /// local time and shifts them by the machine's offset.
    /// </summary>
    private static void AdjustUtcTimeFormat(HostEventEntity entity)
    {
        entity.CreateDate = entity.CreateDate.ToUniversalTime();
    }

    /// <summary>
    /// Removes every host event row in one statement within a transaction.
    /// </summary>
    public async Task DeleteAll()
    {
        using (var session = _dbContext.OpenSession())
        {
            using (var transaction = session.BeginTransaction())
            {
                var query = session.CreateSQLQuery("DELETE FROM host_event");
                await query.ExecuteUpdateAsync().ConfigureAwait(false);
                await transaction.CommitAsync().ConfigureAwait(false);
            }
        }
    }
}
