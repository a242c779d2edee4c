/*
 * Holds what a scheduled action produced: an optional attachment id, optional error status and
 * result, and a mutable dictionary of extra values.
 */
using System.Collections.Generic;
using Vallalin.Common.Enums;

namespace Vallalin.SharedLogic.Schedule.ScheduledAction;

public class ScheduledActionResult
{
    public long? AttachmentId { get; set; }
    public ScheduleStatus? ErrorStatus { get; set; }
    public ScheduleExecutionResult? ErrorResult { get; set; }
    public Dictionary<object, object> CustomData { get; set; } = new();
}
