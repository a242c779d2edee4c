/*
 * Typed host attribute in a backup with optional title, a nullable Required flag and a source
 * variable name; the alias selects the project ValueType enum over System.ValueType.
 */
using ValueType = Vallalin.Common.Enums.ValueType;

namespace Vallalin.Dal.Backup.Entities.Dzbackup;

public class HostAttributeBackupEntity
{
    public string Name { get; set; }
    public ValueType Type { get; set; }
    public string Value { get; set; }
    public string Title { get; set; }
    public bool? Required { get; set; }
    public string SourceVar { get; set; }
}
