/*
 * Defines a schedule: a command, a set of host ids, a date range with an optional end, a start
 * time, active weekdays, frequency, state, description, an optional script and its type, and a
 * firmware reference.
 */
using System;
using System.Collections.Generic;
using Vallalin.Common.Enums;

namespace Vallalin.Common.ApiModels.Schedule
{
    public class ScheduleModel
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public ScheduleCommand Command { get; set; }

        /// <summary>
        /// HashSet keeps each host id only once.
        /// </summary>
        public HashSet<int> HostsIds { get; set; }

        public DateTime FromDate { get; set; }

        public DateTime? ToDate { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime? LastStartTime { get; set; }
        public DateTime? ScheduledStartTime { get; set; }
        public HashSet<DayOfWeek> ActiveDays { get; set; }
        
        public Frequency Frequency { get; set; }

        public ScheduleState State { get; set; }

        public string Description { get; set; }
        public string ScriptText { get; set; }

        public ScriptType? ScriptType { get; set; }

        /// <summary>
        /// Defaults to 1 when neither the caller nor the payload sets it.
        /// </summary>
        public int DegreeOfParallelism { get; set; } = 1;
        public string FirmwareUpdateRef { get; set; }
    }
}
