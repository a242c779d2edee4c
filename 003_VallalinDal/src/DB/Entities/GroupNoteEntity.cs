using System;
using NHibernate.Mapping.Attributes;

namespace Vallalin.Dal.DB.Entities
{
  /// <summary>
  /// Заметка
  /// </summary>
  [Class(Table = "group_note")]
  public class GroupNoteEntity
  {
    #region Properies


    /// <summary>
    /// Идентификатор заметки
    /// </summary>
    [Id(Name = "Id", Column = "id", Generator = "sequence")]
    public virtual long Id { get; set; }


    /// <summary>
    /// Группа-заметка
    /// </summary>
    [ManyToOne(Column = "group_id", Lazy = Laziness.Proxy)]
    public virtual GroupEntity Group { get; set; }
    

    /// <summary>
    /// Идентификатор пользователя-комментатора
    /// </summary>
    [Property(Column = "user_id")]
    public virtual int UserId { get; set; }
    

    /// <summary>
    /// Время создания заметки
    /// </summary>
    [Property(Column = "create_date")]
    public virtual DateTime? CreateDate { get; set; }
    

    /// <summary>
    /// Время изменения заметки
    /// </summary>
    [Property(Column = "update_date")]
    public virtual DateTime? UpdateDate { get; set; }


    /// <summary>
    /// Текст заметки
    /// </summary>
    [Property(Column = "note", NotNull = true, Length = 2048)]
    public virtual string Note { get; set; }
    #endregion
  }
}
