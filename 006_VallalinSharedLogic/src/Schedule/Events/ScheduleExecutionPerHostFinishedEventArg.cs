/*
 * Carries one host's result from a schedule run together with the schedule it belongs to. Both
 * values are fixed at construction.
 */
using System;
using Vallalin.Dal.DB.Entities;

namespace Vallalin.SharedLogic.Schedule.Events;

public class ScheduleExecutionPerHostFinishedEventArg : EventArgs
{
    public ScheduleExecutionPerHostFinishedEventArg(ScheduleEntity schedule, ScheduleExecutionResultPerHost result)
    {
        Schedule = schedule;
        Result = result;
    }
        
    public ScheduleEntity Schedule { get; }
    public ScheduleExecutionResultPerHost Result { get; }
}
