/*
 * Reads and writes host configuration rows through NHibernate, opening a separate session per
 * call. Every entity returned by a query has its change and last dates converted with
 * ToUniversalTime before it leaves the class. Saves draw ids from the PostgreSQL sequence
 * host_configuration_id_seq for entities whose Id is still 0, then save or update them in one
 * transaction. Deletion uses raw SQL, either for one host or for rows whose host no longer exists
 * in hosts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using NHibernate;
using NHibernate.Linq;

namespace Vallalin.Dal.Repositories.HostConfiguration
{
    public class HostConfigurationRepository : IHostConfigurationRepository
    {
        private readonly DbContext _dbContext;

        public HostConfigurationRepository(DbContext dbContext)
        {
            _dbContext = dbContext;
        }
        
        public async Task<IList<HostConfigurationEntity>> FindByHostId(int hostId, bool includeDefaults)
        {
            using var session = _dbContext.OpenSession();

            // With includeDefaults false, a row is kept only if CurrentValue is set and
            // ReferenceValue is neither null nor one of the listed placeholder strings. For
            // example, a row with ReferenceValue "0" is dropped, while one with "5" and a non-null
            // CurrentValue is kept.
            var result = await session.Query<HostConfigurationEntity>()
                .Where(x => x.HostId == hostId && (includeDefaults ||
                                                   (x.CurrentValue != null && x.ReferenceValue != null
                                                                           && x.ReferenceValue != "" &&
                                                                           x.ReferenceValue != "null" &&
                                                                           x.ReferenceValue != "0" &&
                                                                           x.ReferenceValue != "Н/Д" &&
                                                                           x.ReferenceValue != "N/A")))
                .ToListAsync()
                .ConfigureAwait(false);

            foreach (var hostConfiguration in result)
            {
                AdjustUtcTimeFormat(hostConfiguration);
            }
            
            return result;
        }
        
        /// <summary>
        /// Counts every row of the host regardless of reference values, so a host with no rows
        /// compared with count 0 gives true.
        /// </summary>
        public async Task<bool> CountIsTheSame(int hostId, int count)
        {
            using var session = _dbContext.OpenSession();
            var dbCount = await session.Query<HostConfigurationEntity>()
                .Where(x => x.HostId == hostId)
                .CountAsync()
                .ConfigureAwait(false);

            return dbCount == count;
        }

        public async Task Save(HostConfigurationEntity hostConfiguration)
        {
            using var session = _dbContext.OpenSession();
            using var transaction = session.BeginTransaction();

            // An Id of 0 marks an unsaved entity. The sequence value is fetched first so
            // SaveOrUpdate sees a non-zero id, and a PostgreSQL sequence value stays consumed even
            // if the transaction later rolls back.
            if (hostConfiguration.Id == 0)
                hostConfiguration.Id = await session.CreateSQLQuery("SELECT nextval('host_configuration_id_seq')").UniqueResultAsync<long>()
                    .ConfigureAwait(false);

            await session.SaveOrUpdateAsync(hostConfiguration).ConfigureAwait(false);

            await transaction.CommitAsync().ConfigureAwait(false);
        }

        public async Task<HostConfigurationEntity> FindBy(int hostId, long parameterId)
        {
            using var session = _dbContext.OpenSession();
            // Null when the host has no row for that parameter; throws if more than one row
            // matches.
            var result = await session.Query<HostConfigurationEntity>()
                .Where(x => x.Parameter.Id == parameterId && x.HostId == hostId)
                .SingleOrDefaultAsync()
                .ConfigureAwait(false);

            // Skips the date conversion when nothing was found.
            if (result != null)
                AdjustUtcTimeFormat(result);
            return result;
        }

        public async Task Save(IList<HostConfigurationEntity> hostConfigurations)
        {
            using var session = _dbContext.OpenSession();
            using var transaction = session.BeginTransaction();

            // Each new entity costs its own nextval round trip, so ten unsaved items run ten
            // sequence queries before the single commit.
            foreach (var hc in hostConfigurations)
            {
                if (hc.Id == 0)
                    hc.Id = await session.CreateSQLQuery("SELECT nextval('host_configuration_id_seq')").UniqueResultAsync<long>()
                        .ConfigureAwait(false);

                await session.SaveOrUpdateAsync(hc).ConfigureAwait(false);
            }

            await transaction.CommitAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// The agent path's rows (of every host) whose parameter belongs to one of the variables.
        /// </summary>
        public async Task<IList<HostConfigurationEntity>> FindByVariableIds(ISet<long> variableIds)
        {
            using var session = _dbContext.OpenSession();
            // Not limited to one host: every row whose ArmParameter variable id is in the set is
            // returned.
            var result = await session.Query<HostConfigurationEntity>()
                .Where(x => variableIds.Contains(x.ArmParameter.VariableId))
                .ToListAsync()
                .ConfigureAwait(false);
            // ToListAsync yields a List, which is what makes ForEach available here.
            result.ForEach(AdjustUtcTimeFormat);
            return result;
        }

        public async Task DeleteByHostId(int hostId)
        {
            using var session = _dbContext.OpenSession();
            using var transaction = session.BeginTransaction();
            // Runs as a bulk SQL delete with a bound parameter, so no entities are loaded into the
            // session first.
            var qry = session.CreateSQLQuery("DELETE FROM host_configuration WHERE host_id=:hostId")
                .SetParameter("hostId", hostId);
            await qry.ExecuteUpdateAsync().ConfigureAwait(false);
            await transaction.CommitAsync().ConfigureAwait(false);
        }

        public async Task Cleanup()
        {
            using var session = _dbContext.OpenSession();
            using var transaction = session.BeginTransaction();
            // Deletes rows whose host_id has no matching id in hosts.
            var query = session.CreateSQLQuery("DELETE FROM host_configuration WHERE host_id NOT IN (SELECT id FROM hosts)");
            await query.ExecuteUpdateAsync().ConfigureAwait(false);
            await transaction.CommitAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Nulls stay null; DateTime values of Local or Unspecified kind are converted as local
        /// time, and those already in Utc are unchanged.
        /// </summary>
        private static void AdjustUtcTimeFormat(HostConfigurationEntity entity)
        {
            entity.ChangeDate = entity.ChangeDate?.ToUniversalTime();
            entity.LastDate = entity.LastDate?.ToUniversalTime();
        }
    }
}
