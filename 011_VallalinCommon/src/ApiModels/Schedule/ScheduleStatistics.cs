/*
 * Counts schedules in three states: planned, executing and stopped.
 */
namespace Vallalin.Common.ApiModels.Schedule
{
    public class ScheduleStatistics
    {
        public int Planned { get; set; }

        public int Executing { get; set; }
        
        public int Stopped { get; set; }
    }
}
