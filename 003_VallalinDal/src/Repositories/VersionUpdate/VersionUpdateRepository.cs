/*
 * Manages a single VersionUpdateEntity row that flags a version update as in progress. Save
 * creates or reuses the row with InProgress set, Update persists a caller's changes, Get reads it
 * and Delete removes it. Each call opens its own session.
 */
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using Microsoft.Extensions.Logging;
using NHibernate.Linq;

namespace Vallalin.Dal.Repositories.VersionUpdate;

public class VersionUpdateRepository
{
    private readonly DbContext _dbContext;

    public VersionUpdateRepository(DbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<VersionUpdateEntity> Get()
    {
        using var session = _dbContext.OpenSession();
            
        // SingleOrDefault returns null when the table is empty and throws when it holds more than
        // one row.
        var prevVersion = await session.Query<VersionUpdateEntity>()
            .SingleOrDefaultAsync().ConfigureAwait(false);

        return prevVersion;
    }

    public async Task<VersionUpdateEntity> Save()
    {
        using var session = _dbContext.OpenSession();
        using var transaction = session.BeginTransaction();
        // Reuses the existing row or creates one, so repeated calls keep a single row with
        // InProgress true.
        var prevVersion = await session.Query<VersionUpdateEntity>()
            .SingleOrDefaultAsync().ConfigureAwait(false) ?? new VersionUpdateEntity();
        prevVersion.InProgress = true;

        await session.SaveOrUpdateAsync(prevVersion).ConfigureAwait(false);
        await transaction.CommitAsync().ConfigureAwait(false);
        return prevVersion;
    }

    public async Task Delete()
    {
        using var session = _dbContext.OpenSession();
        using var transaction = session.BeginTransaction();
        var prevVersion = await session.Query<VersionUpdateEntity>()
            .SingleOrDefaultAsync().ConfigureAwait(false);

        // With no row there is nothing to delete, and the transaction is disposed without a
        // commit.
        if (prevVersion != null)
        {
            await session.DeleteAsync(prevVersion).ConfigureAwait(false);
            await transaction.CommitAsync().ConfigureAwait(false);
        }
    }

    public async Task Update(VersionUpdateEntity versionUpdateEntity)
    {
        using var session = _dbContext.OpenSession();
        using var transaction = session.BeginTransaction();
        await session.SaveOrUpdateAsync(versionUpdateEntity).ConfigureAwait(false);
        await transaction.CommitAsync().ConfigureAwait(false);
    }
}
