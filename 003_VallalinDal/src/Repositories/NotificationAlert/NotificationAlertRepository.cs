/*
 * Reads, saves and deletes notification alert rows, opening a short-lived session from the shared
 * DbContext in each call. Reads convert LastModifiedDate to UTC before returning it. Writes run in
 * a transaction that is committed before the session is disposed.
 */
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using NHibernate.Linq;

namespace Vallalin.Dal.Repositories.NotificationAlert;

internal class NotificationAlertRepository : INotificationAlertRepository
{
    private readonly DbContext _context;

public NotificationAlertRepository(DbContext context)
    {
        _context = context;
    }
    
    /// <summary>
    /// Returns the host's one alert that is not marked finished, or null if there is none.
    /// SingleOrDefaultAsync throws if the host has more than one such alert.
    /// </summary>
    public async Task<NotificationAlertEntity> GetActiveForHost(int hostId)
    {
        using var session = _context.OpenSession();
        var result = await session
            .Query<NotificationAlertEntity>()
            .Where(x => x.Finished != true)
            .SingleOrDefaultAsync(x => x.HostId == hostId).ConfigureAwait(false);

        // Only a row that was found is converted, so a missing alert comes back as null.
        if (result != null) AdjustUtcTimeFormat(result);

        return result;
    }

    public async Task Save(NotificationAlertEntity notificationAlertEntity)
    {
        using var session = _context.OpenSession();
        using var transaction = session.BeginTransaction();
        
        await session.SaveOrUpdateAsync(notificationAlertEntity);
        
        await transaction.CommitAsync();
    }

    public async Task<IList<NotificationAlertEntity>> GetAllFinished()
    {
        using var session = _context.OpenSession();
        var notificationAlerts = await session
            .Query<NotificationAlertEntity>()
            .Where(x => x.Finished == true)
            .ToListAsync().ConfigureAwait(false);
            
        foreach (var notificationAlert in notificationAlerts) AdjustUtcTimeFormat(notificationAlert);

        return notificationAlerts;
    }

    /// <summary>
    /// Every delete shares one transaction committed after the loop, so a failure part way commits
    /// none of them. An empty list just commits an empty transaction.
    /// </summary>
    public async Task Delete(List<NotificationAlertEntity> notificationAlerts)
    {
        using var session = _context.OpenSession();
        using var transaction = session.BeginTransaction();
        
        foreach (var notificationAlert in notificationAlerts)
        {
            await session.DeleteAsync(notificationAlert).ConfigureAwait(false);
        }

        await transaction.CommitAsync().ConfigureAwait(false);
    }
    
    private void AdjustUtcTimeFormat(NotificationAlertEntity entity)
    {
        entity.LastModifiedDate = entity.LastModifiedDate.ToUniversalTime();
    }
}
