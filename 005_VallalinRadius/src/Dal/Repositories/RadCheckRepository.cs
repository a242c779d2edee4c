/*
 * Stores, reads and removes RADIUS check rows through NHibernate. Every method opens its own
 * session from the shared context and disposes it before returning, so entities come back
 * detached. Each write runs in one transaction per call: if an exception or cancellation stops it
 * before the commit, nothing in that call is saved.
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
    internal class RadCheckRepository : IRadCheckRepository
    {
        private readonly DbContext _context;

        public RadCheckRepository(DbContext context)
        {
            _context = context;
        }

        public async Task SaveAsync(RadCheckEntity entity, CancellationToken cancellationToken = default)
        {
            using var session = _context.OpenSession();
            using var transaction = session.BeginTransaction();
            await session.SaveOrUpdateAsync(entity, cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        
        /// <summary>
        /// All entities share one session and transaction, so one failing item stops the commit for
        /// the whole batch; an empty array just commits an empty transaction.
        /// </summary>
        public async Task SaveAsync(RadCheckEntity[] entities, CancellationToken cancellationToken = default)
        {
            using var session = _context.OpenSession();
            using var transaction = session.BeginTransaction();
            foreach (var entity in entities)
            {
                await session.SaveOrUpdateAsync(entity, cancellationToken);
            }

            await transaction.CommitAsync(cancellationToken);
        }
        
        public async Task<RadCheckEntity> LoadByUserNameAsync(string username, CancellationToken cancellationToken = default)
        {
            // Whitespace-only names are rejected along with null and empty ones.
            if (string.IsNullOrWhiteSpace(username))
            {
                throw new ArgumentException($"'{nameof(username)}' value is null or empty.");
            }

            // SingleOrDefault gives null when the user has no password row and throws when there
            // is more than one.
            using var session = _context.OpenSession();
            // A user may hold further check rows beside the password row that the users are kept in.
            return await session.Query<RadCheckEntity>().Where(x => x.UserName == username && x.Attribute == "Cleartext-Password").SingleOrDefaultAsync(cancellationToken);
        }

        public async Task DeleteAsync(RadCheckEntity entity, CancellationToken cancellationToken = default)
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
            // Every row is loaded into memory and deleted one by one inside a single transaction,
            // so the cost grows with the table size.
            var entities = await session.Query<RadCheckEntity>().ToListAsync(cancellationToken).ConfigureAwait(false);
            foreach (var entity in entities)
            {
                await session.DeleteAsync(entity, cancellationToken);
            }

            await transaction.CommitAsync(cancellationToken);
        }

        public async Task<List<RadCheckEntity>> GetAllAsync(CancellationToken cancellationToken = default)
        {
            using var session = _context.OpenSession();
            // The list is filled before the session is disposed, so callers can use it after this
            // returns.
            return await session.Query<RadCheckEntity>().ToListAsync(cancellationToken);
        }
    }
}
