/*
 * Exports a schedule's event log as a zip holding one CSV file, and also returns the events as API
 * models. GetScheduleLog creates a temporary folder and writes the CSV into it through
 * CollectAndWriteScheduleEvents. It zips the folder into a temporary file, reads the bytes back
 * and always removes both temporary items. GetScheduleLogAsList maps one filtered, paged query to
 * models.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Vallalin.Common.ApiModels;
using Vallalin.Common.ApiModels.Schedule;
using Vallalin.Common.Enums;
using Vallalin.Common.Enums.Sort;
using Vallalin.Common.Extensions;
using Vallalin.Dal.DB.Entities;

namespace Vallalin.SharedLogic.Schedule.Services;

public class ScheduleLogService
{
    private readonly ScheduleEventService _scheduleEventService;

    public ScheduleLogService(ScheduleEventService scheduleEventService)
    {
        _scheduleEventService = scheduleEventService;
    }

    public async Task<VallalinFile> GetScheduleLog(int scheduleId)
    {
        // A fresh GUID names the working directory, relative to the current directory, so
        // concurrent exports do not collide.
        var directoryName = Guid.NewGuid().ToString();

        var zipFileName = $"rasp_{scheduleId}.zip";
        // The zip on disk gets the GUID prefix to keep it unique, while the returned file keeps
        // the short name; for schedule 7 that is rasp_7.zip. The zip must sit outside the
        // directory being zipped.
        var zipFileFullName = directoryName + "_" + zipFileName;

        try
        {
            Directory.CreateDirectory(directoryName);

            await CollectAndWriteScheduleEvents(scheduleId, directoryName);

            ZipFile.CreateFromDirectory(directoryName, zipFileFullName);
            return new VallalinFile(zipFileName, await File.ReadAllBytesAsync(zipFileFullName), "application/zip");
        }
        finally
        {
            // Cleanup runs even when writing or zipping fails. File.Delete does not throw when the
            // zip was never created.
            if (Directory.Exists(directoryName))
            {
                Directory.Delete(directoryName, true);
            }
            File.Delete(zipFileFullName);
        }
    }

    private async Task CollectAndWriteScheduleEvents(int scheduleId, string directoryName)
    {
        // Requests page 0 with size int.MaxValue, newest first, so a single page holds the whole
        // log; no status filter is given (null).
        var scheduleEvents = await _scheduleEventService.Get(scheduleId, null, ScheduleEventsSortableColumns.Date,
            SortOrder.Desc, 0, int.MaxValue);
        var sb = new StringBuilder();

        WriteHeaderForScheduleEvents(sb);

        foreach (var scheduleEvent in scheduleEvents)
        {
            // Each row has five comma-separated fields in header order. The two dates are written
            // without ToCsvCell, and a null HostDate appends nothing, leaving an empty cell.
            sb.Append(scheduleEvent.CreateDate.ToUniversalTime());
            sb.Append(",");
            sb.Append(scheduleEvent.HostDate?.ToUniversalTime());
            sb.Append(",");
            sb.Append(scheduleEvent.ShortDescription.ToCsvCell());
            sb.Append(",");
            sb.Append(scheduleEvent.Description.ToCsvCell());
            sb.Append(",");
            sb.Append(scheduleEvent.Status);
            sb.AppendLine();
        }

        // The text is written as UTF-8 so the non-ASCII header and descriptions keep their
        // characters.
        await File.WriteAllTextAsync(Path.Combine(directoryName, $"smd_events.csv"), sb.ToString(), Encoding.UTF8);
    }

    private void WriteHeaderForScheduleEvents(StringBuilder sb)
    {
        // The header has five column titles, matching the five fields appended per event row.
        sb.Append("Дата (UTC)");
        sb.Append(",");
        sb.Append("Дата на устройстве (UTC)");
        sb.Append(",");
        sb.Append("Краткое описание");
        sb.Append(",");
        sb.Append("Полное описание");
        sb.Append(",");
        sb.Append("Статус");
        sb.AppendLine();
    }

    public async Task<IEnumerable<ScheduleEventModel>> GetScheduleLogAsList(int scheduleId, HashSet<ScheduleStatus> status,
        ScheduleEventsSortableColumns sortColumn, SortOrder sortOrder, int page, int size)
    {
        var scheduleEvents =
            await _scheduleEventService.Get(scheduleId, status, sortColumn, sortOrder, page, size);
        // Select is lazy, so the mapping runs when the caller enumerates the result. Status is
        // converted back from the stored string by GetStatus.
        return scheduleEvents.Select(x => new ScheduleEventModel
        {
            Id = x.Id,
            ScheduleId = x.ScheduleId,
            CreateDate = x.CreateDate,
            HostDate = x.HostDate,
            ShortDescription = x.ShortDescription,
            Description = x.Description,
            Status = x.GetStatus(),
            AttachmentId = x.AttachmentId
        });
    }
}
