/*
 * Stores schedule events through the repository and reads them back filtered, sorted and paged.
 * Create stamps each event with the current UTC time. Get passes its arguments through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Vallalin.Common.Enums;
using Vallalin.Common.Enums.Sort;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Repositories.ScheduleEvent;

namespace Vallalin.SharedLogic.Schedule.Services;

public class ScheduleEventService
{
    private readonly ScheduleEventRepository _scheduleEventRepository;

    public ScheduleEventService(ScheduleEventRepository scheduleEventRepository)
    {
        _scheduleEventRepository = scheduleEventRepository;
    }

    public Task Create(string shortDescription, string description, int scheduleId, ScheduleStatus? statusOverride,
        DateTime? deviceTime, long? attachmentId)
    {
        // CreateDate is always the server's UTC time. HostDate is the device-reported time and may
        // be null. A status override is stored as its enum name (format "G"), or null when none is
        // given.
        var scheduleEventEntity = new ScheduleEventEntity
        {
            CreateDate = DateTime.UtcNow,
            ShortDescription = shortDescription,
            Description = description,
            HostDate = deviceTime,
            ScheduleId = scheduleId,
            Status = statusOverride?.ToString("G"),
            AttachmentId = attachmentId
        };
        return _scheduleEventRepository.Create(scheduleEventEntity);
    }

    public Task<IList<ScheduleEventEntity>> Get(int scheduleId, HashSet<ScheduleStatus> status,
        ScheduleEventsSortableColumns sortColumn, SortOrder sortOrder, int page, int size)
    {
        // The filters, sort and paging go straight to the repository, so their meaning is defined
        // there.
        return _scheduleEventRepository.Get(scheduleId, status, sortColumn, sortOrder, page, size);
    }
}
