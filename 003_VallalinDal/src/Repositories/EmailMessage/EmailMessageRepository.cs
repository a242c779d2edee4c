/*
 * Stores outgoing email records and picks which ones are due for sending or for deletion, opening
 * a new session from the shared DbContext per call. The read methods convert the loaded dates to
 * UTC and then apply the age limits in memory, against one UtcNow taken at the start of the call.
 * Each write runs in a single transaction.
 */
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using Vallalin.Common.Enums;
using NHibernate.Linq;

namespace Vallalin.Dal.Repositories.EmailMessage
{
    public class EmailMessageRepository
    {
        private readonly DbContext _context;

        public EmailMessageRepository(DbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Status is a string, so the enum's name is compared. The database returns pending rows
        /// whose next try time has passed, and rows older than the timeout are then dropped in
        /// memory. With a 2-hour timeout, a message created 90 minutes ago is kept and one created
        /// 3 hours ago is not.
        /// </summary>
        public async Task<IList<EmailMessageEntity>> GetEmailsToBeSent(TimeSpan createDateTimeoutToBeSent)
        {
            DateTime nowUtc = DateTime.UtcNow;
            using var session = _context.OpenSession();
            var result = (await session.Query<EmailMessageEntity>().Where(x => x.Status == EmailMessageStatus.Pending.ToString("G") &&
                                                                               x.NextTryTime != null &&
                                                                               nowUtc > x.NextTryTime.Value)
                                       .ToListAsync().ConfigureAwait(false));
            
            result.ForEach(AdjustUtcTimeFormat);
            result = result.Where(x => nowUtc - x.CreateDate <= createDateTimeoutToBeSent).ToList();
            return result;
        }

        /// <summary>
        /// Loads every row and keeps those whose age exceeds the timeout. Because this uses &gt;
        /// while GetEmailsToBeSent uses &lt;=, a message exactly at the limit is still sendable and
        /// not yet deleted when both methods get the same span.
        /// </summary>
        public async Task<IList<EmailMessageEntity>> GetEmailsToBeDeleted(TimeSpan createDateTimeoutToBeDeleted)
        {
            DateTime nowUtc = DateTime.UtcNow;
            using var session = _context.OpenSession();
            var result = await session.Query<EmailMessageEntity>().ToListAsync().ConfigureAwait(false);
            
            result.ForEach(AdjustUtcTimeFormat);
            result = result.Where(x => nowUtc - x.CreateDate > createDateTimeoutToBeDeleted).ToList();
            return result;
        }

        public async Task Create(EmailMessageEntity email)
        {
            using var session = _context.OpenSession();
            using var transaction = session.BeginTransaction();
            await session.SaveAsync(email).ConfigureAwait(false);
            await transaction.CommitAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// UpdateAsync attaches entities loaded in an earlier session, such as those returned by
        /// GetEmailsToBeSent, and the commit writes them together.
        /// </summary>
        public async Task Update(IList<EmailMessageEntity> emails)
        {
            using var session = _context.OpenSession();
            using var transaction = session.BeginTransaction();
            foreach (var email in emails)
            {
                await session.UpdateAsync(email);
            }
            await transaction.CommitAsync();
        }
        
        public async Task Delete(IEnumerable<EmailMessageEntity> emailsToBeDeleted)
        {
            using var session = _context.OpenSession();
            using var transaction = session.BeginTransaction();
            foreach (var emailToBeDeleted in emailsToBeDeleted)
            {
                await session.DeleteAsync(emailToBeDeleted);
            }
            await transaction.CommitAsync();
        }

        public async Task DeleteAll()
        {
            using var session = _context.OpenSession();
            using var transaction = session.BeginTransaction();
            var emails = await session.Query<EmailMessageEntity>().ToListAsync().ConfigureAwait(false);
            foreach (var email in emails)
            {
                await session.DeleteAsync(email).ConfigureAwait(false);
            }
            await transaction.CommitAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Rewrites the dates in place with ToUniversalTime, which treats Local or Unspecified
        /// kinds as local time and leaves Utc values as they are; null optional dates stay null. If
        /// these objects are later passed to Update, the converted values are the ones written.
        /// </summary>
        private static void AdjustUtcTimeFormat(EmailMessageEntity entity)
        {
            if (entity.SentTime.HasValue)
            {
                entity.SentTime = entity.SentTime.Value.ToUniversalTime();
            }

            if (entity.NextTryTime.HasValue)
            {
                entity.NextTryTime = entity.NextTryTime.Value.ToUniversalTime();
            }

            if (entity.LastTryTime.HasValue)
            {
                entity.LastTryTime = entity.LastTryTime.Value.ToUniversalTime();
            }

            entity.CreateDate = entity.CreateDate.ToUniversalTime();
        }
    }
}
