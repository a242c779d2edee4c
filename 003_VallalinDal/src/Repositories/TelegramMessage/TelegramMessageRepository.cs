/*
 * Stores Telegram message rows and reads back those created after a given time, optionally limited
 * to certain statuses. Each call opens its own session, writes run inside one transaction, and
 * returned entities have CreateDate converted to UTC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.DB.Enums;
using NHibernate.Linq;

namespace Vallalin.Dal.Repositories.TelegramMessage
{
    public class TelegramMessageRepository
    {
        private DbContext _context;

        public TelegramMessageRepository(DbContext context)
        {
            _context = context;
        }

        public async Task Save(TelegramMessageEntity message)
        {
            using var session = _context.OpenSession();
            using var transaction = session.BeginTransaction();

            // SaveOrUpdate inserts an entity that is not yet saved and updates one that already
            // has an identifier.
            await session.SaveOrUpdateAsync(message).ConfigureAwait(false);
            await transaction.CommitAsync().ConfigureAwait(false);
        }
        
        public async Task<IList<TelegramMessageEntity>> Get(
            DateTime timestamp,
            ISet<TelegramMessageStatus>? statuses = null)
        {
            // Status is stored as text, so statuses are matched by enum name; null keeps
            // statusesStr null and every status passes, while an empty set matches nothing.
            var statusesStr = statuses?
                .Select(x => x.ToString("G"))
                .ToHashSet();
            
            using var session = _context.OpenSession();
            // CreateDate must be strictly later than timestamp, so a row created exactly at
            // timestamp is left out.
            var result = await session.Query<TelegramMessageEntity>()
                .Where(x =>
                    x.CreateDate > timestamp
                    && (statusesStr == null || statusesStr.Contains(x.Status)))
                .ToListAsync().ConfigureAwait(false);
                    
            result.ForEach(AdjustUtcTimeFormat);
            return result;
        }

        private static void AdjustUtcTimeFormat(TelegramMessageEntity entity)
        {
            entity.CreateDate = entity.CreateDate.ToUniversalTime();
        }
        
        public async Task DeleteAll()
        {
            using var session = _context.OpenSession();
            using var transaction = session.BeginTransaction();

            // Each row is loaded and then deleted individually inside one transaction, which
            // commits all deletions together.
            var roleAssignments = await session.Query<TelegramMessageEntity>()
                .ToListAsync().ConfigureAwait(false);


            foreach (var license in roleAssignments)
            {
                await session.DeleteAsync(license).ConfigureAwait(false);
            }

            await transaction.CommitAsync().ConfigureAwait(false);
        }
    }
}
