/*
 * Persists NAS entities through NHibernate, opening a new short-lived session from the shared
 * DbContext for every call, so no entity stays attached between calls. Each write runs inside one
 * transaction per call and commits at the end; if a step throws first, the transaction is disposed
 * uncommitted and NHibernate rolls it back. Reads return detached entities, which callers can
 * change and pass back to SaveAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Vallalin.Radius.Dal.DB;
using Vallalin.Radius.Dal.DB.Entities;
using NHibernate.Linq;

namespace Vallalin.Radius.Dal.Repositories
{
    internal class NasRepository : INasRepository
    {
        private readonly DbContext _context;

        public NasRepository(DbContext context)
        {
            _context = context;
        }

        public async Task SaveAsync(NasEntity entity, CancellationToken cancellationToken = default)
        {
            using var session = _context.OpenSession();
            using var transaction = session.BeginTransaction();
            // SaveOrUpdate inserts or updates depending on whether the mapping treats the entity
            // as unsaved, so the same call serves both new and loaded entities.
            await session.SaveOrUpdateAsync(entity, cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        
        public async Task SaveAsync(NasEntity[] entities, CancellationToken cancellationToken = default)
        {
            using var session = _context.OpenSession();
            using var transaction = session.BeginTransaction();
            // All entities share one transaction, so a failure on any of them leaves none of the
            // batch committed.
            foreach (var entity in entities)
            {
                await session.SaveOrUpdateAsync(entity, cancellationToken);
            }

            await transaction.CommitAsync(cancellationToken);
        }
        
        public async Task<NasEntity> LoadByShortNameAsync(string shortname, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(shortname))
            {
                throw new ArgumentException($"'{nameof(shortname)}' value is null or empty.");
            }

            using var session = _context.OpenSession();
            // Returns null when no row matches; SingleOrDefault throws if more than one row has
            // this short name.
            return await session.Query<NasEntity>().Where(x => x.ShortName == shortname).SingleOrDefaultAsync(cancellationToken);
        }

        public async Task DeleteAsync(NasEntity entity, CancellationToken cancellationToken = default)
        {
            using var session = _context.OpenSession();
            using var transaction = session.BeginTransaction();
            await session.DeleteAsync(entity, cancellationToken); 
            await transaction.CommitAsync(cancellationToken);
        }

        public async Task DeleteAllAsync(CancellationToken cancellationToken = default)
        {
            using var session = _context.OpenSession();
            using var transaction = session.BeginTransaction();
            // Rows are loaded and then deleted one at a time inside the same transaction, so the
            // delete is all or nothing.
            var entities = await session.Query<NasEntity>().ToListAsync(cancellationToken).ConfigureAwait(false);
            foreach (var entity in entities)
            {
                await session.DeleteAsync(entity, cancellationToken);
            }

            await transaction.CommitAsync(cancellationToken);
        }

        public async Task<List<NasEntity>> GetAllAsync(CancellationToken cancellationToken = default)
        {
            using var session = _context.OpenSession();
            return await session.Query<NasEntity>().ToListAsync(cancellationToken);
        }
    }
}
