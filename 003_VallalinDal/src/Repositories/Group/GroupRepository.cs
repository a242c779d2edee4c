/*
 * Reads, saves and deletes groups, which link hosts, attributes and a group type. Lookups can be
 * by id, name, group type, host or host set. Lookups that feed the private Load helper first fetch
 * the rows and then, while the session is still open, initialize each group's collections.
 * GetByName and FindBy with a single host id skip Load, so only the group's own columns are ready
 * after return. Writes run in a transaction per call, and a batch is committed as a whole.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Common.Types;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using NHibernate;
using NHibernate.Linq;


namespace Vallalin.Dal.Repositories.Group
{
    /// <summary>
    /// Each method opens and disposes its own session, so returned entities are detached and lazy
    /// collections cannot be loaded after the call returns. GetGroups, Get, FindRackByHostId, FindBy with
    /// a host set, GetAll and GetByHost load Hosts, Attributes and the group type's HostTypes before the
    /// session closes.
    /// </summary>
    public class GroupRepository
    {
        private readonly DbContext _context;

        public GroupRepository(DbContext context)
        {
            _context = context;
        }

        public async Task<IList<GroupEntity?>> GetGroups(System.Collections.Generic.ISet<int> groupIds)
        {
            using (var session = _context.OpenSession())
            {
                // Contains on the id set becomes a membership test in the query, so an empty set
                // matches no groups.
                var result = await session.Query<GroupEntity>()
                    .Where(x => groupIds.Contains(x.Id))
                    .ToListAsync();

                result.ForEach(Load);
                return result;
            }
        }

        public async Task<GroupEntity?> Get(long groupId)
        {
            using (var session = _context.OpenSession())
            {
                var result = await session.Query<GroupEntity>()
                    .Where(x => x.Id == groupId)
                    .SingleOrDefaultAsync();

                // SingleOrDefault yields null when no group has the id, and Load's
                // null-conditional access lets that null pass through.
                Load(result);
                return result;
            }
        }

        public async Task<IList<GroupEntity?>> GetByName(string name)
        {
            // Both sides are upper-cased with the invariant culture, so "rack" and "RACK" find the
            // same groups.
            string normalizedName = name.ToUpperInvariant();
            using (var session = _context.OpenSession())
            {
                // No Load here, so the returned groups' lazy collections are not loaded before the
                // session closes.
                var result = await session.Query<GroupEntity>().Where(x => x.Name.ToUpperInvariant() == normalizedName).ToListAsync();

                return result;
            }
        }

        public async Task Save(GroupEntity? group)
        {
            using (var session = _context.OpenSession())
            using (var transaction = session.BeginTransaction())
            {
                await session.SaveOrUpdateAsync(group);
                await transaction.CommitAsync();
            }
        }

        public async Task<List<GroupEntity?>> FindBy(string groupTypeName, int? hostId)
        {
            using (var session = _context.OpenSession())
            {
                // A null hostId drops the host condition and returns every group of the type, for
                // example all groups of a type when no host is given.
                return await session.Query<GroupEntity>().Where(x => x.GroupType.Name == groupTypeName && (hostId == null || x.Hosts.Any(h => h.Id == hostId))).ToListAsync();
            }
        }

        public async Task<GroupEntity?> FindRackByHostId(int hostId)
        {
            using (var session = _context.OpenSession())
            {
                // FirstOrDefault with no ordering means that if a host sits in several rack
                // groups, which one comes back is not fixed.
                var result = await session.Query<GroupEntity>().Where(x => x.GroupType.Name == GroupConstants.Rack && x.Hosts.Any(h => h.Id == hostId)).FirstOrDefaultAsync();
                Load(result);
                return result;
            }
        }

        public async Task<List<GroupEntity?>> FindBy(string groupTypeName, HashSet<int> hostIds)
        {
            using (var session = _context.OpenSession())
            {
                // A null hostIds set skips the host filter, like the null hostId in the other
                // FindBy.
                var result = await session.Query<GroupEntity>().Where(x => x.GroupType.Name == groupTypeName && (hostIds == null || x.Hosts.Any(h => hostIds.Contains(h.Id)))).ToListAsync();
                result.ForEach(Load);
                return result;
            }
        }

        public async Task<IList<GroupEntity?>> Save(IList<GroupEntity?> groups)
        {
            using (var session = _context.OpenSession())
            using (var transaction = session.BeginTransaction())
            {
                foreach (var group in groups)
                {
                    // All groups are saved or updated in one transaction, so a failure on one
                    // leaves none of them committed.
                    await session.SaveOrUpdateAsync(group);
                }
                await transaction.CommitAsync();
            }

            // The same list instance the caller passed in is handed back, holding whatever state
            // the session set on the groups while saving.
            return groups;
        }

        public async Task<IList<GroupEntity?>> GetAll()
        {
            using (var session = _context.OpenSession())
            {
                var result = await session.Query<GroupEntity>().ToListAsync();
                result.ForEach(Load);
                return result;
            }
        }

        public async Task<IList<GroupEntity?>> GetByHost(int hostId)
        {
            using (var session = _context.OpenSession())
            {
                var result = await session.Query<GroupEntity>().Where(x => x.Hosts.Any(y => y.Id == hostId))
                    .ToListAsync().ConfigureAwait(false);
                result.ForEach(Load);
                return result;
            }
        }

        public async Task Delete(GroupEntity? group)
        {
            using (var session = _context.OpenSession())
            using (var transaction = session.BeginTransaction())
            {
                await session.DeleteAsync(group);
                await transaction.CommitAsync();
            }
        }

        public async Task<IList<GroupEntity?>> DeleteAll()
        {
            using (var session = _context.OpenSession())
            using (var transaction = session.BeginTransaction())
            {
                // Groups are loaded and then deleted one by one in the session rather than with a
                // bulk statement.
                var groups = await session.Query<GroupEntity>().ToListAsync().ConfigureAwait(false);
                foreach (var group in groups)
                {
                    await session.DeleteAsync(group).ConfigureAwait(false);
                }
                await transaction.CommitAsync().ConfigureAwait(false);
                // The returned groups are the deleted instances, detached once the session closes,
                // without their collections initialized.
                return groups;
            }
        }

        /// <summary>
        /// Loads only the collections a caller needs after return: hosts, attributes and the host
        /// types of the group type.
        /// </summary>
        private static void Load(GroupEntity? group)
        {
            NHibernateUtil.Initialize(group?.Hosts);
            NHibernateUtil.Initialize(group?.Attributes);
            // The null-conditional chain passes null when the group or its group type is missing,
            // instead of dereferencing it.
            NHibernateUtil.Initialize(group?.GroupType?.HostTypes);
        }
    }
}
