namespace Vallalin.Common.Enums;

/// <summary>
/// What a backup or restore covers; parsed from text ignoring case.
/// </summary>
public enum BackupType
{
    All,
    Database,
    DB = Database,
    Settings,
    Restore,
    Freedom
}
