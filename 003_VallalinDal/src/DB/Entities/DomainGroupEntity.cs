using NHibernate.Mapping.Attributes;

namespace Vallalin.Dal.DB.Entities
{
  /// <summary>
  /// DomainGroup.
  /// </summary>
  [Class(Table = "domain_groups")]
  public class DomainGroupEntity
  {
    #region Properies


    /// <summary>
    /// Identifier.
    /// </summary>
    [Id(Name = "Id", Column = "id", Generator = "sequence")]
    public virtual int Id { get; set; }


    /// <summary>
    /// DomainId.
    /// </summary>
    [Property(Column = "domain_id", NotNull = true)]
    public virtual int DomainId { get; set; }


    /// <summary>
    /// Group.
    /// </summary>
    [Property(Column = "group_name", NotNull = true)]
    public virtual string Group { get; set; }


    /// <summary>
    /// RoleId.
    /// </summary>
    [Property(Column = "role_id", NotNull = true)]
    public virtual string RoleId { get; set; }
    #endregion
  }
}
