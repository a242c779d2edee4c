/*
 * Monitoring thresholds for one variable, identified by its global name: a rule plus nullable
 * warning and critical minimum and maximum bounds.
 */
using Vallalin.Common.Enums;

namespace Vallalin.Dal.Backup.Entities.Dzbackup;

public class RangeBackupEntity
{
    public string VariableGlobalName { get; set; }
    public MonitoringRule Rule { get; set; }
    public double? WarningMinManual { get; set; }
    public double? WarningMaxManual { get; set; }
    public double? CriticalMinManual { get; set; }
    public double? CriticalMaxManual { get; set; }
}
