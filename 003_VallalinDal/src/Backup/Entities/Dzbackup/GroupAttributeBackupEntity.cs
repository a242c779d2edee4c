/*
 * Named group attribute in a backup, storing its value as text next to a type tag; the alias
 * selects the project ValueType enum over System.ValueType.
 */
using ValueType = Vallalin.Common.Enums.ValueType;

namespace Vallalin.Dal.Backup.Entities.Dzbackup;

public class GroupAttributeBackupEntity
{
    public string Name { get; set; }
    public ValueType Type { get; set; }
    public string Value { get; set; }
}
