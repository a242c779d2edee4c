/*
 * Holds one radcheck row: a user name, an attribute, an operator and a value, mapped by
 * RadCheckEntityMap.
 */
namespace Vallalin.Radius.Dal.DB.Entities;

public class RadCheckEntity
{
    public virtual int Id { get; set; }
    public virtual string? UserName { get; set; }
    public virtual string? Attribute { get; set; }
    public virtual string? Op { get; set; }
    public virtual string? Value { get; set; }
}
