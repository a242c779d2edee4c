/*
 * Maps one extra attribute of a group: a name, a text value and a type string, linked to its
 * GroupEntity through a lazily proxied group_id reference. GroupEntity's Attributes bag is
 * inverse, so the Group property on this side is what writes group_id.
 */
using NHibernate.Mapping.Attributes;
using ValueType = Vallalin.Common.Enums.ValueType;

namespace Vallalin.Dal.DB.Entities
{
  /// <summary>
  /// Доп атрибут объекта 
  /// </summary>
  [Class(Table = "group_attribute")]
  public class GroupAttributeEntity
  {
    #region Properies


    /// <summary>
    /// Идентификатор 
    /// </summary>
    [Id(Name = "Id", Column = "id", Generator = "sequence")]
    public virtual int Id { get; set; }


    /// <summary>
    /// Имя 
    /// </summary>
    [Property(Column = "name", NotNull = true, Length = 255)]
    public virtual string Name { get; set; }


    /// <summary>
    /// Значение 
    /// </summary>
    [Property(Column = "value", Length = 2048)]
    public virtual string Value { get; set; }


    /// <summary>
    /// Тип поля 
    /// </summary>
    [Property(Column = "type", NotNull = true)]
    public virtual string Type { get; set; }


    /// <summary>
    /// Группа 
    /// </summary>
    [ManyToOne(Column = "group_id", Lazy = Laziness.Proxy)]
    public virtual GroupEntity Group { get; set; }

    /// <summary>
    /// Type.
    /// </summary>
    public virtual ValueType GetValueType()
    {
      // Parses Type case-sensitively on the first call and caches the result. An unknown name
      // throws and caches nothing, and later changes to Type are not seen.
      _valueType ??= System.Enum.Parse<ValueType>(Type);

      return _valueType.Value;
    }
    #endregion

    #region Data


    ValueType? _valueType;

    #endregion
  }
}
