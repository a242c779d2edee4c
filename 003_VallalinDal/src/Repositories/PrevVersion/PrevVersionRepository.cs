/*
 * Keeps one previous-version row, and each method opens its own short session. Save writes the
 * given version and sets the update flag. Update persists an entity, such as one returned by Get
 * or Save, after the caller changes it. Delete removes the row if it exists.
 */
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using NHibernate;
using NHibernate.Linq;

namespace Vallalin.Dal.Repositories.PrevVersion
{
  public class PrevVersionRepository
  {
    private readonly DbContext _dbContext;

    public PrevVersionRepository(
      DbContext dbContext
    )
    {
      _dbContext = dbContext;
    }

    public async Task<PrevVersionEntity> Get()
    {
      using (var session = _dbContext.OpenSession())
      {
        // SingleOrDefaultAsync returns null on an empty table and throws if more than one row
        // exists.
        var prevVersion = await (session.Query<PrevVersionEntity>())
          .SingleOrDefaultAsync()
          .ConfigureAwait(false);

        return prevVersion;
      }
    }

    public async Task<PrevVersionEntity> Save(string currentVersion)
    {
      using (var session = _dbContext.OpenSession())
      using (var transaction = session.BeginTransaction())
      {
        // A new entity is used when no row exists, so the first Save inserts and later calls
        // overwrite that row.
        var prevVersion = (await (session.Query<PrevVersionEntity>())
          .SingleOrDefaultAsync()
          .ConfigureAwait(false)) ?? new PrevVersionEntity();

        prevVersion.Value = currentVersion;
        prevVersion.UpdateInProgress = true;

        await session.SaveOrUpdateAsync(prevVersion).ConfigureAwait(false);
        await transaction.CommitAsync().ConfigureAwait(false);

        return prevVersion;
      }
    }

    public async Task Delete()
    {
      using (var session = _dbContext.OpenSession())
      using (var transaction = session.BeginTransaction())
      {
        var prevVersion = await (session.Query<PrevVersionEntity>())
          .SingleOrDefaultAsync()
          .ConfigureAwait(false);

        // With no row, the transaction is disposed without a commit.
        if (prevVersion != null)
        {
          await session.DeleteAsync(prevVersion).ConfigureAwait(false);
          await transaction.CommitAsync().ConfigureAwait(false);
        }
      }
    }

    public async Task Update(PrevVersionEntity versionEntity)
    {
      using (var session = _dbContext.OpenSession())
      using (var transaction = session.BeginTransaction())
      {
        await session.SaveOrUpdateAsync(versionEntity).ConfigureAwait(false);
        await transaction.CommitAsync().ConfigureAwait(false);
      }
    }
  }
}
