/*
 * Holds one shared prefix string used with host passwords in spreadsheet backups.
 */
namespace Vallalin.Dal.Backup.Entities;

public static class HostXlsxPasswordEncryptionPrefix
{
    public static string Value = "%H%";
}
