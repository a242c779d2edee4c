/*
 * Stores one boolean flag row that says whether system preparation should generate. ShouldGenerate
 * reads the flag, and Save creates the row on first use and updates it after that.
 */
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using NHibernate.Linq;

namespace Vallalin.Dal.Repositories.PrepareSystem
{
    public class PrepareSystemRepository
    {
        private readonly DbContext _dbContext;

        public PrepareSystemRepository(DbContext dbContext)
        {
            _dbContext = dbContext;
        }

        public async Task<bool> ShouldGenerate()
        {
            using var session = _dbContext.OpenSession();
            var entity = await session.Query<PrepareSystemEntity>().SingleOrDefaultAsync().ConfigureAwait(false);
            // Both a missing row and a stored false give false, so generation stays off until
            // Save(true) has run.
            return entity is {Value: true};
        }

        public async Task Save(bool generationRequired)
        {
            using var session = _dbContext.OpenSession();
            using var transaction = session.BeginTransaction();
            
            // SingleOrDefaultAsync throws if the table holds more than one row, so Save relies on
            // there being at most one.
            var entity = await session.Query<PrepareSystemEntity>().SingleOrDefaultAsync().ConfigureAwait(false) ?? new PrepareSystemEntity();
            entity.Value = generationRequired;
            await session.SaveOrUpdateAsync(entity).ConfigureAwait(false);

            await transaction.CommitAsync().ConfigureAwait(false);
        }
    }
}
