/*
 * Reads and writes DomainGroupEntity rows through NHibernate, opening a new session from the
 * shared DbContext on every call and disposing it before returning, so returned entities are no
 * longer tracked by any session. Reads run without a transaction. Every write runs in one
 * transaction per call with a single commit at the end, so if a step throws before that commit,
 * nothing from the call is committed. The context, set in the constructor, is the only state kept.
 */
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using NHibernate.Linq;

namespace Vallalin.Dal.Repositories.Domain
{
    public class DomainGroupRepository
    {
        private readonly DbContext _context;

        public DomainGroupRepository(DbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Filters by DomainId in the database and materializes the list before the session closes;
        /// a domain with no groups yields an empty list.
        /// </summary>
        public async Task<IList<DomainGroupEntity>> GetByDomain(int domainId)
        {
            IList<DomainGroupEntity> result;
            using (var session = _context.OpenSession())
            {
                result = await session.Query<DomainGroupEntity>().Where(x => x.DomainId == domainId)
                                      .ToListAsync().ConfigureAwait(false);
            }

            return result;
        }

        /// <summary>
        /// Returns null when no row has this id; SingleOrDefault throws if more than one row
        /// matches.
        /// </summary>
        public async Task<DomainGroupEntity> Get(int domainGroupId)
        {
            DomainGroupEntity result;
            using (var session = _context.OpenSession())
            {
                result = await session.Query<DomainGroupEntity>().SingleOrDefaultAsync(x => x.Id == domainGroupId)
                                      .ConfigureAwait(false);
            }

            return result;
        }

        /// <summary>
        /// Returns the same instance that was passed in, so any identifier NHibernate assigns on
        /// save is visible on the caller's reference.
        /// </summary>
        public async Task<DomainGroupEntity> Create(DomainGroupEntity group)
        {
            using (var session = _context.OpenSession())
            {
                using (var transaction = session.BeginTransaction())
                {
                    await session.SaveAsync(group).ConfigureAwait(false);
                    await transaction.CommitAsync().ConfigureAwait(false);
                }
            }

            return group;
        }

        /// <summary>
        /// All groups are saved in one transaction, so they are committed together or not at all.
        /// </summary>
        public async Task<IList<DomainGroupEntity>> Create(IList<DomainGroupEntity> groups)
        {
            using (var session = _context.OpenSession())
            {
                using (var transaction = session.BeginTransaction())
                {
                    foreach (var group in groups)
                    {
                        await session.SaveAsync(group).ConfigureAwait(false);
                    }

                    await transaction.CommitAsync().ConfigureAwait(false);
                }
            }

            return groups;
        }

        /// <summary>
        /// SaveOrUpdate lets NHibernate choose insert or update for each item based on the entity
        /// mapping, so new and existing groups can be mixed in one call.
        /// </summary>
        public async Task<IList<DomainGroupEntity>> SaveAsync(IList<DomainGroupEntity> domainGroups)
        {
            using (var session = _context.OpenSession())
            {
                using (var transaction = session.BeginTransaction())
                {
                    foreach (var domainGroup in domainGroups)
                    {
                        await session.SaveOrUpdateAsync(domainGroup).ConfigureAwait(false);
                    }
                    
                    await transaction.CommitAsync().ConfigureAwait(false);
                }
            }

            return domainGroups;
        }

        public async Task<DomainGroupEntity> Update(DomainGroupEntity group)
        {
            using (var session = _context.OpenSession())
            {
                using (var transaction = session.BeginTransaction())
                {
                    // Loading the current row puts it in this session, so MergeAsync copies the
                    // caller's values onto that loaded instance and returns it, not the argument.
                    // A missing id returns null without a commit.
                    var oldEntity = (await session.Query<DomainGroupEntity>().SingleOrDefaultAsync(x => x.Id == group.Id)
                                                  .ConfigureAwait(false));
                    if (oldEntity == null)
                        return null;

                    var merged = await session.MergeAsync(group);
                    await session.UpdateAsync(merged).ConfigureAwait(false);
                    await transaction.CommitAsync().ConfigureAwait(false);
                    return merged;
                }
            }
        }
        /// <summary>
        /// Uses the same merge as the single-item Update, but ids with no row are skipped and all
        /// changes commit together; each group costs one lookup query.
        /// </summary>
        public async Task Update(List<DomainGroupEntity> groups)
        {
            using (var session = _context.OpenSession())
            {
                using (var transaction = session.BeginTransaction())
                {
                    foreach (var group in groups)
                    {
                        var oldEntity = (await session.Query<DomainGroupEntity>().SingleOrDefaultAsync(x => x.Id == group.Id)
                            .ConfigureAwait(false));
                        if (oldEntity == null)
                            continue;

                        var merged = await session.MergeAsync(group);
                        await session.UpdateAsync(merged).ConfigureAwait(false);
                    }
                    
                    await transaction.CommitAsync().ConfigureAwait(false);
                }
            }
        }

        public async Task Delete(int id)
        {
            using (var session = _context.OpenSession())
            {
                using (var transaction = session.BeginTransaction())
                {
                    var entity = await session.Query<DomainGroupEntity>().SingleOrDefaultAsync(x => x.Id == id)
                                              .ConfigureAwait(false);
                    await session.DeleteAsync(entity).ConfigureAwait(false);
                    await transaction.CommitAsync().ConfigureAwait(false);
                }
            }
        }

        public async Task Delete(ISet<int> groupIds)
        {
            using (var session = _context.OpenSession())
            {
                using (var transaction = session.BeginTransaction())
                {
                    // Contains is turned into an IN filter, so ids with no row are ignored. Each
                    // found row is then deleted separately before the single commit.
                    var groups = await session.Query<DomainGroupEntity>().Where(x => groupIds.Contains(x.Id))
                                              .ToListAsync().ConfigureAwait(false);

                    foreach (var group in groups)
                    {
                        await session.DeleteAsync(group).ConfigureAwait(false);
                    }

                    await transaction.CommitAsync().ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Runs synchronously; ToList executes inside the using block, so the rows are fetched
        /// before the session is disposed.
        /// </summary>
        public IList<DomainGroupEntity> GetAllByRoleId(string roleId)
        {
            using (var session = _context.OpenSession())
            {
                return session.Query<DomainGroupEntity>()
                              .Where(x => x.RoleId == roleId)
                              .ToList();
            }
        }
    }
}
