/*
 * Spreadsheet-backup host attribute with the same fields as the Dzbackup one; the alias selects
 * the project ValueType enum over System.ValueType.
 */
using ValueType = Vallalin.Common.Enums.ValueType;

namespace Vallalin.Dal.Backup.Entities.Xlsx;

public class HostAttributeBackupEntity
{
    public string Name { get; set; }
    public ValueType Type { get; set; }
    public string Value { get; set; }
    public string Title { get; set; }
    public bool? Required { get; set; }
    public string SourceVar { get; set; }
}
