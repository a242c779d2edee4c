/*
 * Queries and edits device model parameter rows with NHibernate, opening one short-lived session
 * in each method. Lookups and deletes by variable id and index match only rows whose StringIndex
 * and HostId are both null, while GetAll returns rows with no HostId plus those bound to the
 * requested hosts. Most deletes load entities and remove them inside a transaction; Cleanup
 * instead runs raw SQL that removes host-bound rows whose host no longer exists in the hosts
 * table.
 */
using Vallalin.Dal.DB.Entities;
using NHibernate;
using NHibernate.Linq;
using Vallalin.Dal.DB;

namespace Vallalin.Dal.Repositories.DeviceModelParameter
{
    public class DeviceModelParameterRepository
    {
        private readonly DbContext _dbContext;

        public DeviceModelParameterRepository(DbContext dbContext)
        {
            _dbContext = dbContext;
        }

        public async Task<List<DeviceModelParameterEntity>> GetAllByVariable(long variableId)
        {
            using (var session = _dbContext.OpenSession())
            {
                // Returns every parameter of the variable across all hosts; the list is empty when
                // none exist.
                return await session.Query<DeviceModelParameterEntity>()
                    .Where(x => x.VariableId == variableId)
                    .ToListAsync();
            }
        }

        public async Task<DeviceModelParameterEntity?> FindOne(int variableId, int? index)
        {
            using (var session = _dbContext.OpenSession())
            {
                // Returns the first matching row, which is arbitrary if several match, or null
                // when none match.
                return await session.Query<DeviceModelParameterEntity>()
                    .Where(x => x.VariableId == variableId && x.Index == index
                        && x.StringIndex == null && x.HostId == null)
                    .FirstOrDefaultAsync();
            }
        }

        public async Task UpdateEntity(DeviceModelParameterEntity dmp)
        {
            using (var session = _dbContext.OpenSession())
            {
                using (var tx = session.BeginTransaction())
                {
                    var origVar = await session.Query<DeviceModelParameterEntity>()
                        .Where(x => x.Id == dmp.Id)
                        .FirstOrDefaultAsync();
                    // Merge copies dmp's state onto an instance tracked by this session and
                    // returns that instance, leaving dmp itself detached; the update is written
                    // when the transaction commits.
                    var mergedVar = await session.MergeAsync(dmp);
                    await session.UpdateAsync(mergedVar);
                    
                    await tx.CommitAsync();
                }
            }
        }

        public async Task DeleteParameterByVarIdAndIndex(int varId, int? index)
        {
            using (var session = _dbContext.OpenSession())
            {
                using (var tx = session.BeginTransaction())
                {
                    var dmp = await session.Query<DeviceModelParameterEntity>()
                        .Where(x => x.VariableId == varId && x.Index == index 
                            && x.StringIndex == null  && x.HostId == null)
                        .FirstOrDefaultAsync();
                    // The commit happens only when a row was found; otherwise the transaction is
                    // disposed without committing and nothing changes.
                    if (dmp != null)
                    {
                        await session.DeleteAsync(dmp);
                        await tx.CommitAsync();
                    }
                }
            }
        }

        public async Task DeleteParameterById(long id)
        {
            using (var session = _dbContext.OpenSession())
            {
                using (var tx = session.BeginTransaction())
                {
                    var dmp = await session.Query<DeviceModelParameterEntity>()
                        .Where(x => x.Id == id)
                        .FirstOrDefaultAsync();
                    // A missing id is not an error; the method simply returns without deleting
                    // anything.
                    if (dmp != null)
                    {
                        await session.DeleteAsync(dmp);
                        await tx.CommitAsync();
                    }
                }
            }
        }
        public async Task DeleteHostsParameterByBlockId(int blockId)
        {
            using (var session = _dbContext.OpenSession())
            {
                using (var tx = session.BeginTransaction())
                {
                    var dmps = await session.Query<DeviceModelParameterEntity>()
                        .Where(x => x.BlockId == blockId && x.HostId != null)
                        .ToListAsync();
                    foreach (var dmp in dmps)
                    {
                        await session.DeleteAsync(dmp);
                    }
                    await tx.CommitAsync();
                }
            }
        }
        public async Task Cleanup()
        {
            using (var session = _dbContext.OpenSession())
            {
                using (var transaction = session.BeginTransaction())
                {
                    // Raw SQL bypasses the entity mapping, so the table and column names here must
                    // match the database schema; rows with a null host_id are never touched.
                    var query = session.CreateSQLQuery(
                        "DELETE FROM device_model_parameter WHERE host_id IS NOT NULL AND host_id NOT IN (SELECT id FROM hosts)"
                    );
                    await query.ExecuteUpdateAsync().ConfigureAwait(false);
                    await transaction.CommitAsync().ConfigureAwait(false);
                }
            }
        }

        public async Task<IList<DeviceModelParameterEntity>> GetAll(ISet<int> hostIds)
        {
            using (var session = _dbContext.OpenSession())
            {
                return await session.Query<DeviceModelParameterEntity>()
                    .Where(x => x.HostId == null || hostIds.Contains(x.HostId.Value))
                    .ToListAsync().ConfigureAwait(false);
            }
        }
    }
}
