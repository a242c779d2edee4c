/*
 * Backup record of a scheduled command: a from date with an optional to date, a start time, a
 * frequency, active days held as text, target host Guids and a degree of parallelism.
 */
using Vallalin.Common.Enums;

namespace Vallalin.Dal.Backup.Entities.Dzbackup;

public class ScheduleBackupEntity
{
    public string Name { get; set; }
    public ScheduleCommand Command { get; set; }
    public DateTime FromDate { get; set; }
    public DateTime? ToDate { get; set; }
    public DateTime StartTime { get; set; }
    public string ActiveDays { get; set; }
    public Frequency Frequency { get; set; }
    public string Description { get; set; }
    /// <summary>
    /// Starts empty; being a HashSet, each host Guid is kept once.
    /// </summary>
    public HashSet<Guid> HostGuids { get; set; } = new();
    public int DegreeOfParallelism { get; set; }
}
