/*
 * Reads and writes schedules, opening a session from the shared DbContext in each method. Returned
 * schedules have their times converted to UTC. Most reads load the Hosts collection while the
 * session is still open, so callers can use it after the session is disposed. Update and Delete
 * refuse a schedule whose state is Executing and throw VallalinBadRequestException instead, unless
 * Update is called with updateFromEngine.
 */
using Vallalin.Common.Enums;
using Vallalin.Common.Exceptions;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Extensions;
using NHibernate;
using NHibernate.Linq;

namespace Vallalin.Dal.Repositories.Schedule
{
    public class ScheduleRepository
    {
        private readonly DbContext _context;

        public ScheduleRepository(DbContext context)
        {
            _context = context;
        }

        public async Task<IList<ScheduleEntity>> GetAll()
        {
            using var session = _context.OpenSession();
            var result = await session
                .Query<ScheduleEntity>()
                .ToListAsync().ConfigureAwait(false);
                
            foreach (var entity in result) AdjustUtcTimeFormat(entity);
            // Initialize loads the lazy Hosts collection now, because touching an uninitialized
            // lazy collection after its session has closed fails in NHibernate.
            foreach (var entity in result) NHibernateUtil.Initialize(entity.Hosts);

            return result;
        }

        public async Task<ScheduleEntity> Get(int scheduleId)
        {
            using var session = _context.OpenSession();
            var result = await session
                .Query<ScheduleEntity>()
                .SingleOrDefaultAsync(x => x.Id == scheduleId).ConfigureAwait(false);

            if (result != null) AdjustUtcTimeFormat(result);
            if (result != null) NHibernateUtil.Initialize(result.Hosts);

            return result;
        }

        /// <summary>
        /// The set becomes an IN filter on Id, and ids that have no row are simply absent from the
        /// result.
        /// </summary>
        public async Task<IList<ScheduleEntity>> GetByIds(ISet<int> schedulesIds)
        {
            using var session = _context.OpenSession();
            var result = await session
                .Query<ScheduleEntity>()
                .Where(x => schedulesIds.Contains(x.Id))
                .ToListAsync().ConfigureAwait(false);

            foreach (var entity in result) AdjustUtcTimeFormat(entity);
            foreach (var entity in result) NHibernateUtil.Initialize(entity.Hosts);

            return result;
        }

        public async Task<ScheduleEntity> Create(ScheduleEntity schedule)
        {
            using var session = _context.OpenSession();
            using var transaction = session.BeginTransaction();

            await session.SaveAsync(schedule).ConfigureAwait(false);

            await transaction.CommitAsync().ConfigureAwait(false);

            return schedule;
        }

        public async Task Save(IEnumerable<ScheduleEntity> schedules)
        {
            using var session = _context.OpenSession();
            using var transaction = session.BeginTransaction();

            // All schedules are saved in one transaction committed after the loop, so a failure
            // part way stores none of them.
            foreach (var schedule in schedules) await session.SaveAsync(schedule).ConfigureAwait(false);

            await transaction.CommitAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the stored row with the new values merged in, plus a diff against the old values;
        /// both are null/empty when no row has the id.
        /// </summary>
        public async Task<Tuple<ScheduleEntity, string>> Update(ScheduleEntity schedule, bool updateLastStartTime, bool updateFromEngine)
        {
            using var session = _context.OpenSession();
            using var transaction = session.BeginTransaction();

            var target = await session.Query<ScheduleEntity>().SingleOrDefaultAsync(x => x.Id == schedule.Id).ConfigureAwait(false);

            var diff = string.Empty;
            
            if (target != null)
            {
                // An executing schedule can be changed only on the engine path. For example, a
                // call on an Executing schedule with updateFromEngine false throws, while the same
                // call with true goes ahead.
                if (target.GetState() != ScheduleState.Executing || updateFromEngine)
                {
                    // Unless asked, the caller's last start time is replaced by the stored one so
                    // ordinary edits cannot reset it. It is taken before the times are normalised,
                    // as the stored value is already UTC.
                    if (!updateLastStartTime)
                    {
                        schedule.LastStartTime = target.LastStartTime;
                    }

                    // The stored times are converted to UTC before GetDiff, so the diff sees them
                    // in UTC.
                    AdjustUtcTimeFormat(target);
                    diff = target.GetDiff(schedule);

                    // State is set on the loaded instance first. MergeAsync then copies the
                    // caller's values onto that same persistent instance, which is the target
                    // returned to the caller.
                    target.SetState(schedule.State);
                    await session.MergeAsync(schedule).ConfigureAwait(false);

                    await transaction.CommitAsync().ConfigureAwait(false);
                }
                else
                {
                    throw new VallalinBadRequestException("Операция не возможна до завешения выполнения задачи");
                }
            }

            // With no matching row, target is null and diff is empty, and the transaction is
            // disposed without a commit.
            return new Tuple<ScheduleEntity, string>(target, diff);
        }

        public async Task<ScheduleEntity> Delete(int scheduleId)
        {
            using var session = _context.OpenSession();
            using var transaction = session.BeginTransaction();

            var schedule = await session
                .Query<ScheduleEntity>()
                .SingleOrDefaultAsync(x => x.Id == scheduleId).ConfigureAwait(false);

            if (schedule != null)
            {
                if (schedule.GetState() != ScheduleState.Executing)
                {
                    // Hosts is loaded before the delete, so the returned schedule, detached after
                    // the session closes, still exposes its hosts.
                    NHibernateUtil.Initialize(schedule.Hosts);
                    await session.DeleteAsync(schedule);
                    await transaction.CommitAsync();
                    // The conversion runs after the commit, so it changes only the returned object
                    // and no stored row.
                    AdjustUtcTimeFormat(schedule);
                }
                else
                {
                    throw new VallalinBadRequestException("Операция не возможна до завешения выполнения задачи");
                }
            }

            return schedule;
        }

        /// <summary>
        /// Deletes every schedule one by one in a single transaction. The returned list holds the
        /// deleted entities, with times not converted and Hosts not initialized.
        /// </summary>
        public async Task<IList<ScheduleEntity>> DeleteAll()
        {
            using var session = _context.OpenSession();
            using var transaction = session.BeginTransaction();

            var schedules = await session
                .Query<ScheduleEntity>()
                .ToListAsync().ConfigureAwait(false);

            foreach (var schedule in schedules) await session.DeleteAsync(schedule);
            await transaction.CommitAsync();
            return schedules;
        }

        public async Task<IList<ScheduleEntity>> GetByHostId(int hostId)
        {
            using var session = _context.OpenSession();
            var result = await session
                .Query<ScheduleEntity>()
                .Where(x => x.Hosts
                    .Select(o => o.Id)
                    .Contains(hostId))
                .ToListAsync().ConfigureAwait(false);
                
            // Only the times are converted here; unlike the other reads, this method does not
            // initialize Hosts.
            foreach (var entity in result) AdjustUtcTimeFormat(entity);

            return result;
        }

        /// <summary>
        /// Converts each stored time to UTC, and the nullable ToDate and LastStartTime stay null
        /// when empty. ToUniversalTime treats a Local or Unspecified value as local time and leaves
        /// a Utc value unchanged.
        /// </summary>
        private static void AdjustUtcTimeFormat(ScheduleEntity entity)
        {
            entity.StartTime = entity.StartTime.ToUniversalTime();
            entity.FromDate = entity.FromDate.ToUniversalTime();
            entity.ToDate = entity.ToDate?.ToUniversalTime();
            entity.LastStartTime = entity.LastStartTime?.ToUniversalTime();
        }
    }
}
