using NHibernate.Mapping.Attributes;
using System.Collections.Generic;

namespace Vallalin.Dal.DB.Entities
{
  /// <summary>
  /// Тип объекта 
  /// </summary>
  [Class(Table = "group_type")]
  public class GroupTypeEntity
  {
    #region Properies


    /// <summary>
    /// Идентификатор 
    /// </summary>
    [Id(Name = "Id", Column = "id")]
    public virtual int Id { get; set; }


    /// <summary>
    /// Имя 
    /// </summary>
    [Property(Column = "name")]
    public virtual string Name { get; set; }


    /// <summary>
    /// Описание 
    /// </summary>
    [Property(Column = "description")]
    public virtual string Description { get; set; }


    /// <summary>
    /// Доступные типы доп ПЕРИ 
    /// </summary>
    [Set(0, Table = "group_type_host_type",
      Lazy = CollectionLazy.Extra)]
    [Key(1, Column = "group_type_id")]
    [ManyToMany(2, ClassType = typeof(HostTypeEntity), Column = "host_type_id", Lazy = RestrictedLaziness.Proxy)]
    public virtual ISet<HostTypeEntity> HostTypes { get; set; }
    #endregion
  }
}
