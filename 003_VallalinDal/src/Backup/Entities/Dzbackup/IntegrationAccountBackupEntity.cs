/*
 * Backup record of an integration account: Guid identity, name, login, password and an overridable
 * description.
 */
namespace Vallalin.Dal.Backup.Entities.Dzbackup;

public class IntegrationAccountBackupEntity
{
    public Guid Guid { get; set; }
    public string Name { get; set; }
    public string Login { get; set; }
    public string Password { get; set; }
    public virtual string Description { get; set; }
}
