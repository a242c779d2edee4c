/*
 * Announces that a schedule run has started. It carries only the read-only schedule entity.
 */
using System;
using Vallalin.Dal.DB.Entities;

namespace Vallalin.SharedLogic.Schedule.Events;

public class ScheduleExecutionStartedEventArg : EventArgs
{
    public ScheduleExecutionStartedEventArg(ScheduleEntity schedule)
    {
        Schedule = schedule;
    }
    
    public ScheduleEntity Schedule { get; }
}
