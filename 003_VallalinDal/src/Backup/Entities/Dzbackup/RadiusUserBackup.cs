/*
 * Backup pair of a RADIUS user name and its password.
 */
namespace Vallalin.Dal.Backup.Entities.Dzbackup;

public class RadiusUserBackup
{
    public string UserName { get; set; }
    public string Password { get; set; }
}
