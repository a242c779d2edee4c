/*
 * Wraps a firmware update for one host as a scheduled action that defers to the firmware update
 * service.
 */
using System;
using System.Threading.Tasks;
using Vallalin.Dal.DB.Entities;
using Vallalin.SharedLogic.Services.FirmwareUpdate;

namespace Vallalin.SharedLogic.Schedule.ScheduledAction;

internal class FirmwareUpdateScheduledAction : IScheduledAction
{
    public Func<Task<ScheduledActionResult>> Action { get; }
    public Func<Task<bool>> ControlAction { get; }
    public int? ValidateIntervalMins { get; }
    public int? ValidateMaxTimeMins { get; }

    public FirmwareUpdateScheduledAction(ScheduleEntity schedule, HostEntity host, IFirmwareUpdateService firmwareUpdateService)
    {
        // Only Action is set. ControlAction and both validation timings stay null, so this action
        // has no follow-up control step.
        Action = () => firmwareUpdateService.UpdateFirmwareFromSchedule(schedule, host);
    }
}
