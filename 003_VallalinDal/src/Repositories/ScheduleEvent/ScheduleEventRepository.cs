/*
 * Creates schedule event rows and returns one page of a schedule's events, optionally filtered by
 * status and sorted by a chosen column. CreateDate is converted to UTC on every returned event.
 */
using Vallalin.Common.Enums;
using Vallalin.Common.Enums.Sort;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using NHibernate.Linq;

namespace Vallalin.Dal.Repositories.ScheduleEvent
{
    public class ScheduleEventRepository
    {
        private readonly DbContext _context;

        public ScheduleEventRepository(DbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Saves the event in its own committed transaction and returns the same instance it was
        /// given.
        /// </summary>
        public async Task<ScheduleEventEntity> Create(ScheduleEventEntity scheduleEventEntity)
        {
            using var session = _context.OpenSession();
            using var transaction = session.BeginTransaction();
            await session.SaveAsync(scheduleEventEntity).ConfigureAwait(false);
            await transaction.CommitAsync().ConfigureAwait(false);
            return scheduleEventEntity;
        }

        public async Task<IList<ScheduleEventEntity>> Get(
            int scheduleId,
            HashSet<ScheduleStatus> status,
            ScheduleEventsSortableColumns sortColumn,
            SortOrder sortOrder,
            int page,
            int size
        )
        {
            using var session = _context.OpenSession();

            var query = session.Query<ScheduleEventEntity>().Where(x => x.ScheduleId == scheduleId);

            // A null or empty status set means no status filter.
            if (status != null && status.Any())
            {
                // Status is compared as text, so each enum value is turned into its name with the
                // "G" format and matched against the column.
                var statusFilter = status.Select(x => x.ToString("G")).ToHashSet();
                query = query.Where(x => statusFilter.Contains(x.Status));
            }

            // Only these three columns are sortable, and any other value leaves the query without
            // an ordering.
            if (sortColumn == ScheduleEventsSortableColumns.CreateDate)
                query = sortOrder == SortOrder.Asc
                    ? query.OrderBy(x => x.CreateDate)
                    : query.OrderByDescending(x => x.CreateDate);
            else if (sortColumn == ScheduleEventsSortableColumns.Status)
                query = sortOrder == SortOrder.Asc
                    ? query.OrderBy(x => x.Status)
                    : query.OrderByDescending(x => x.Status);
            else if (sortColumn == ScheduleEventsSortableColumns.ShortDescription)
                query = sortOrder == SortOrder.Asc
                    ? query.OrderBy(x => x.ShortDescription)
                    : query.OrderByDescending(x => x.ShortDescription);

            // Page is zero-based: page 2 with size 20 skips 40 rows and takes the next 20.
            var result = await query.Skip(page * size).Take(size).ToListAsync();

            foreach (var entity in result)
            {
                AdjustUtcTimeFormat(entity);
            }

            return result;
        }

        private static void AdjustUtcTimeFormat(ScheduleEventEntity entity)
        {
            entity.CreateDate = entity.CreateDate.ToUniversalTime();
        }
    }
}
