/*
 * Carries the outcome of a whole schedule run to its subscribers: the schedule entity, its final
 * status and the per-host results. All three are fixed at construction and are read-only
 * afterwards.
 */
using System.Collections.Generic;
using Vallalin.Common.Enums;
using Vallalin.Dal.DB.Entities;

namespace Vallalin.SharedLogic.Schedule.Events;

public class ScheduleExecutionFinishedEventArg : System.EventArgs
{
    public ScheduleExecutionFinishedEventArg(ScheduleEntity schedule, ScheduleStatus status, IEnumerable<ScheduleExecutionResultPerHost> hostResults)
    {
        Schedule = schedule;
        Status = status;
        HostResults = hostResults;
    }
    
    public ScheduleEntity Schedule { get; }
    public ScheduleStatus Status { get; }
    public IEnumerable<ScheduleExecutionResultPerHost> HostResults { get; }
}
