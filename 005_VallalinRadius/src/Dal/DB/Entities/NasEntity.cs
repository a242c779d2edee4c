/*
 * Holds one row of the nas table as mapped by NasEntityMap; every member is virtual so NHibernate
 * can build proxies over the class.
 */
namespace Vallalin.Radius.Dal.DB.Entities;

public class NasEntity
{
    public virtual int Id { get; set; }
    public virtual string? NasName { get; set; }
    public virtual string? ShortName { get; set; }
    public virtual string? Type { get; set; }
    /// <summary>
    /// Nullable because the ports column accepts null.
    /// </summary>
    public virtual int? Ports { get; set; }
    public virtual string? Secret { get; set; }
    public virtual string? Server { get; set; }
    public virtual string? Community { get; set; }
    public virtual string? Description { get; set; }
}
