/*
 * Reads and writes host attribute rows through NHibernate, opening a new session from the shared
 * DbContext on every call and disposing it when the call returns. Lookups filter by host id
 * together with the attribute name or the profile flag. Every write runs in a transaction that is
 * committed only after all saves or deletes have been awaited, so an exception before the commit
 * leaves none of that call's changes in the database.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using NHibernate;
using NHibernate.Linq;

namespace Vallalin.Dal.Repositories.HostAttribute
{
    public class HostAttributeRepository : IHostAttributeRepository
    {
        private readonly DbContext _context;

        public HostAttributeRepository(DbContext context)
        {
            _context = context;
        }

        public async Task<HostAttributeEntity> FindByHostAndName(HostEntity host, string name)
        {
            using var session = _context.OpenSession();
            // SingleOrDefaultAsync returns null when the host has no attribute of that name and
            // throws when more than one row matches.
            return await session.Query<HostAttributeEntity>()
                .Where(x => x.Host.Id == host.Id && x.Name == name)
                .SingleOrDefaultAsync();
        }

        public async Task<IList<HostAttributeEntity>> GetProfileAttributeByHostId(int hostId)
        {
            using var session = _context.OpenSession();
            // Only rows with FromProfile set are returned; a host without such rows yields an
            // empty list.
            return await session.Query<HostAttributeEntity>()
                .Where(x => x.Host.Id == hostId && x.FromProfile)
                .ToListAsync();
        }

        public async Task Save(HostAttributeEntity hostAttribute)
        {
            using var session = _context.OpenSession();
            using var transaction = session.BeginTransaction();
            // SaveOrUpdate chooses insert or update from the entity's identifier and session
            // state.
            await session.SaveOrUpdateAsync(hostAttribute);
            await transaction.CommitAsync();
        }

        public async Task Save(IList<HostAttributeEntity> hostAttributes)
        {
            using var session = _context.OpenSession();
            using var transaction = session.BeginTransaction();

            // All items share one transaction, so either every attribute is stored or none is; an
            // empty list just commits an empty transaction.
            foreach (var hostAttribute in hostAttributes)
            {
                await session.SaveOrUpdateAsync(hostAttribute);
            }

            await transaction.CommitAsync();
        }

        /// <summary>
        /// Removes every profile-derived attribute of the given hosts and then inserts the supplied
        /// list. Both steps run in one transaction, so if the insert fails the deletes are rolled
        /// back.
        /// </summary>
        public async Task ReplaceProfileAttributesForHosts(ISet<int> hostIds, List<HostAttributeEntity> hostAttributes)
        {
            using var session = _context.OpenSession();
            using (var transaction = session.BeginTransaction())
            {
                // The Contains call on the set is translated into an SQL IN filter over the host
                // ids.
                var attributesToBeDeleted = await session.Query<HostAttributeEntity>()
                    .Where(x => hostIds.Contains(x.Host.Id) && x.FromProfile)
                    .ToListAsync()
                    .ConfigureAwait(false);
            
                foreach (var attributeToBeDeleted in attributesToBeDeleted)
                {
                    await session.DeleteAsync(attributeToBeDeleted)
                        .ConfigureAwait(false);
                }

                // SaveAsync always inserts, so each supplied attribute is stored as a new row even
                // if it carries the id of a row deleted above.
                foreach (var attributeToBeSaved in hostAttributes)
                {
                    await session.SaveAsync(attributeToBeSaved)
                        .ConfigureAwait(false);
                }

                await transaction.CommitAsync().ConfigureAwait(false);
            }
        }
    }
}
