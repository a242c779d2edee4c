/*
 * Reads and writes host events for a host. GenerateEvent fills a new event from a template name,
 * description and severity, stores it through Create and logs the result. The two query methods
 * filter by host id, and GetEvents also applies an optional predicate, ordering and page window.
 */
using System.Linq.Expressions;
using Vallalin.Common.Enums;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using NHibernate.Linq;
using log4net;

namespace Vallalin.Dal.Repositories.HostEvent;

public class HostEventWriteRepository
{
    /// <summary>
    /// One logger is shared by all instances and is used only by GenerateEvent.
    /// </summary>
    private static readonly ILog _log = LogManager.GetLogger(typeof(HostEventWriteRepository));

    private readonly DbContext _dbContext;

    public HostEventWriteRepository(DbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<IList<HostEventEntity>> GetEventsByHostId(int hostId, EventSeverity? eventSeverity = null)
    {
        using var session = _dbContext.OpenSession();
        IQueryable<HostEventEntity> query = session.Query<HostEventEntity>().Where(x => x.Host.Id == hostId);
        // Severity is stored as an int, so the enum is cast before comparing.
        if (eventSeverity != null) query = query.Where(x => x.Severity == (int)eventSeverity);

        return await query.ToListAsync();
    }

    public async Task<IList<HostEventEntity>> GetEvents(int hostId,
        Expression<Func<HostEventEntity, bool>> predicate = null,
        int pageSize = 10, // number of events to return, e.g., 10
        int page = 0, // page number (0-indexed)
        Func<IQueryable<HostEventEntity>, IOrderedQueryable<HostEventEntity>> orderBy = null)
    {
        using var session = _dbContext.OpenSession();


        // The host filter is always applied first, and a caller's predicate can only narrow the
        // result further.
        var query = session.Query<HostEventEntity>().Where(x => x.Host.Id == hostId);

        if (predicate != null) query = query.Where(predicate);

        // Without orderBy no ORDER BY is added, so the database decides which rows fall on each
        // page.
        if (orderBy != null) query = orderBy(query);

        // The page is zero-based. For example, pageSize 10 and page 2 skip 20 rows and return rows
        // 21 to 30.
        return await query.Skip(pageSize * page)
            .Take(pageSize)
            .ToListAsync();
    }

    public async Task<HostEventEntity> GenerateEvent(HostEntity host, string templateName, string templateDescription,
        EventSeverity hostStatus, string ipAddress = null, int? userId = null)
    {
        try
        {
            var hostEvent = new HostEventEntity();
            // The creation time is always stamped in UTC at generation time.
            hostEvent.CreateDate = DateTime.UtcNow;
            hostEvent.Host = host;
            hostEvent.Name = templateName?.ToString();
            hostEvent.Description = templateDescription?.ToString();
            hostEvent.Severity = (int)hostStatus;
            // The severity is kept twice: as an int for filtering and as the enum name in "G"
            // format.
            hostEvent.SeverityStr = hostStatus.ToString("G");
            hostEvent.InitiatorId = userId;
            hostEvent.InitiatorIp = ipAddress;

            // Create commits the event in its own session and transaction.
            await Create(hostEvent);

            _log.Debug(
                $"Created event for host with guid = {host.Guid}\n Name: {hostEvent.Name}\nDescription: {hostEvent.Description}");

            return hostEvent;
        }
        catch (Exception exception)
        {
            // Any exception is logged by message only, and null is returned, so callers must check
            // for null instead of catching.
            _log.Error("Can't create event: " + exception.Message);
            return null;
        }
    }

    public async Task<HostEventEntity> Create(HostEventEntity hostEvent)
    {
        using (var session = _dbContext.OpenSession())
        using (var transaction = session.BeginTransaction())
        {
            // The sequence id is assigned on Save, and the row is written when the transaction
            // commits.
            await session.SaveAsync(hostEvent).ConfigureAwait(false);
            await transaction.CommitAsync().ConfigureAwait(false);
        }

        return hostEvent;
    }
}
