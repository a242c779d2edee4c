/*
 * Announces that a schedule has begun work on one host. It holds the schedule and host entities,
 * both read-only.
 */
using System;
using Vallalin.Dal.DB.Entities;

namespace Vallalin.SharedLogic.Schedule.Events;

public class ScheduleExecutionPerHostStartedEventArg : EventArgs
{
    public ScheduleExecutionPerHostStartedEventArg(ScheduleEntity schedule, HostEntity host)
    {
        Schedule = schedule;
        Host = host;
    }
    
    public ScheduleEntity Schedule { get; }
    public HostEntity Host { get; }
}
