/*
 * Creates schedule events and returns filtered, sorted and paged lists of events for one schedule.
 * Get builds its query in steps: schedule, then an optional status set, then an optional sort. It
 * then pages the query and converts each returned CreateDate to UTC in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Common.Enums;
using Vallalin.Common.Enums.Sort;
using Vallalin.Common.Extensions;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using NHibernate.Linq;

namespace Vallalin.Dal.Repositories;

public class ScheduleEventRepository
{
	private readonly DbContext _context;

	public ScheduleEventRepository(DbContext context)
	{
		_context = context;
	}

	public async Task<ScheduleEventEntity> Create(ScheduleEventEntity scheduleEventEntity)
	{
		using var session = _context.OpenSession();
		using var transaction = session.BeginTransaction();
		// SaveAsync is used rather than SaveOrUpdate, so the entity is always inserted as new.
		await session.SaveAsync(scheduleEventEntity).ConfigureAwait(false);
		await transaction.CommitAsync().ConfigureAwait(false);

		return scheduleEventEntity;
	}
	
	public async Task<IList<ScheduleEventEntity>> Get(int scheduleId, HashSet<ScheduleStatus> status, ScheduleEventsSortableColumns sortColumn, SortOrder sortOrder, int page, int size)
	{
		using var session = _context.OpenSession();
		
		var query = session.Query<ScheduleEventEntity>().Where(x => x.ScheduleId == scheduleId);

		// A null or empty status set applies no status filter. Statuses are turned into their enum
		// names with format "G" because the Status column is compared as strings.
		if (status != null && status.Any())
		{
			var statusFilter = status.Select(x => x.ToString("G")).ToHashSet();
			query = query.Where(x => statusFilter.Contains(x.Status));
		}
		
		// Any sort column other than these three leaves the query unordered.
		if (sortColumn == ScheduleEventsSortableColumns.CreateDate)
			query = sortOrder == SortOrder.Asc ? query.OrderBy(x => x.CreateDate) : query.OrderByDescending(x => x.CreateDate);
		else if (sortColumn == ScheduleEventsSortableColumns.HostStatus)
			query = sortOrder == SortOrder.Asc ? query.OrderBy(x => x.Status) : query.OrderByDescending(x => x.Status);
		else if (sortColumn == ScheduleEventsSortableColumns.Description)
			query = sortOrder == SortOrder.Asc ? query.OrderBy(x => x.ShortDescription) : query.OrderByDescending(x => x.ShortDescription);
		
		// Pages are zero-based: page 2 with size 20 skips 40 rows and takes rows 41 to 60.
		var result = await query.Skip(page * size).Take(size).ToListAsync();

		foreach (var entity in result)
		{
			AdjustUtcTimeFormat(entity);
		}
		
		return result;
	}
	
	/// <summary>
	/// The conversion runs after paging, so sorting and filtering use the stored value. No flush or
	/// commit follows, so the changed value is not written back.
	/// </summary>
	private static void AdjustUtcTimeFormat(ScheduleEventEntity entity)
	{
		entity.CreateDate = entity.CreateDate.ToUniversalTime();
	}
}
