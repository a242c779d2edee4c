using NHibernate.Mapping.Attributes;

namespace Vallalin.Dal.DB.Entities
{
  /// <summary>
  /// Entity type.
  /// </summary>
  [Class(Table = "entity_type")]
  public class EntityTypeEntity
  {
    #region Properies


    /// <summary>
    /// Identifier.
    /// </summary>
    [Id(Name = "Id", Column = "id", Generator = "sequence")]
    public virtual int Id { get; set; }


    /// <summary>
    /// Name.
    /// </summary>
    [Property(Column = "name")]
    public virtual string Name { get; set; }
    #endregion
  }
}
