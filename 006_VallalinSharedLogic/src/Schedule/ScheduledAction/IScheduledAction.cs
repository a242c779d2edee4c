/*
 * A scheduled action is a deferred async action plus a boolean control check, with an optional
 * validation interval and maximum time, both in minutes.
 */
using System;
using System.Threading.Tasks;

namespace Vallalin.SharedLogic.Schedule.ScheduledAction;

public interface IScheduledAction
{
    public Func<Task<ScheduledActionResult>> Action { get; }

    public Func<Task<bool>> ControlAction { get; }

    public int? ValidateIntervalMins { get; }
    public int? ValidateMaxTimeMins { get; }
}
