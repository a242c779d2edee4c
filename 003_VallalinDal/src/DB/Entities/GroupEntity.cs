using System;
using NHibernate.Mapping.Attributes;
using System.Collections.Generic;

namespace Vallalin.Dal.DB.Entities
{
  /// <summary>
  /// Объекты
  /// </summary>
  [Class(Table = "groups")]
  public class GroupEntity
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
    [Property(Column = "name", NotNull = true)]
    public virtual string Name { get; set; }


    /// <summary>
    /// Описание 
    /// </summary>
    [Property(Column = "description")]
    public virtual string Description { get; set; }


    /// <summary>
    /// Набор ПЕРИ 
    /// </summary>
    [Set(0, Table = "group_hosts",
      Cascade = "save-update",
      Lazy = CollectionLazy.Extra)]
    [Key(1, Column = "group_id")]
    [ManyToMany(2, ClassType = typeof(HostEntity), Column = "host_id", Lazy = RestrictedLaziness.Proxy)]
    public virtual ISet<HostEntity> Hosts { get; set; }


    /// <summary>
    /// Расширенные атрибуты 
    /// </summary>
    [Bag(0, Name = "Attributes",
      Inverse = true,
      Cascade = "save-update",
      Lazy = CollectionLazy.Extra)]
    [Key(1, Column = "group_id")]
    [OneToMany(2, ClassType = typeof(GroupAttributeEntity))]
    public virtual IList<GroupAttributeEntity> Attributes { get; set; }


    /// <summary>
    /// Тип 
    /// </summary>
    [ManyToOne(Column = "group_type_id", Lazy = Laziness.Proxy)]
    public virtual GroupTypeEntity GroupType { get; set; }


    /// <summary>
    /// Guid.
    /// </summary>
    [Property(Column = "guid")]
    public virtual Guid Guid { get; set; }

    #endregion
  }
}
