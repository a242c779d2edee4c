/*
 * One setting in a backup, as a string key and string value.
 */
namespace Vallalin.Dal.Backup.Entities.Dzbackup;

public class SettingsBackupEntity
{
    public string Key { get; set; }
    public string Value { get; set; }
}
