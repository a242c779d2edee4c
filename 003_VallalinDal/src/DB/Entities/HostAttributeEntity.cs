using NHibernate.Mapping.Attributes;
using ValueType = Vallalin.Common.Enums.ValueType;

namespace Vallalin.Dal.DB.Entities
{
  /// <summary>
  /// Доп атрибут ПЕРИ 
  /// </summary>
  [Class(Table = "host_attribute")]
  public class HostAttributeEntity
  {
    #region Properies


    /// <summary>
    /// Идентификатор 
    /// </summary>
    [Id(Name = "Id", Column = "id", Generator = "sequence")]
    public virtual int Id { get; set; }


    /// <summary>
    /// ПЕРИ 
    /// </summary>
    [ManyToOne(Column = "host_id", Lazy = Laziness.Proxy)]
    public virtual HostEntity Host { get; set; }


    /// <summary>
    /// Имя 
    /// </summary>
    [Property(Column = "name", NotNull = true)]
    public virtual string Name { get; set; }


    /// <summary>
    /// Тип поля 
    /// </summary>
    [Property(Column = "type", NotNull = true)]
    public virtual string Type { get; set; }


    /// <summary>
    /// Значение 
    /// </summary>
    [Property(Column = "value")]
    public virtual string Value { get; set; }


    /// <summary>
    /// Признак, синхронизируемый с профилем 
    /// </summary>
    [Property(Column = "from_profile", NotNull = true)]
    public virtual bool FromProfile { get; set; }


    /// <summary>
    /// Имя 
    /// </summary>
    [Property(Column = "title")]
    public virtual string Title { get; set; }


    /// <summary>
    /// Обязательное поле 
    /// </summary>
    [Property(Column = "required")]
    public virtual bool? Required { get; set; }

    /// <summary>
    /// Исходная переменная 
    /// </summary>
    [Property(Column = "source_var")]
    public virtual string SourceVar { get; set; }
    #endregion

    #region Properties


    /// <summary>
    /// Value type.
    /// </summary>
    public virtual ValueType GetAttributeType()
    {
      // Parsed once and cached; unlike the host configuration status, this parse is
      // case-sensitive, so a wrongly cased Type throws.
      _type ??= System.Enum.Parse<ValueType>(Type);

      return _type.Value;
    }
    #endregion

    #region Data


    /// <summary>
    /// Unmapped cache for GetAttributeType; setting Type after the first call does not change the
    /// returned value.
    /// </summary>
    ValueType? _type;

    #endregion
  }
}
