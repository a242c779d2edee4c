using NHibernate.Mapping.Attributes;

namespace Vallalin.Dal.DB.Entities
{
  /// <summary>
  /// Заметка для миграции
  /// </summary>
  [Class(Table = "group_note_migration")]
  public class GroupNoteMigrationEntity
  {
    #region Properies


    /// <summary>
    /// Идентификатор заметки
    /// </summary>
    [Id(Name = "Id", Column = "id", Generator = "sequence")]
    public virtual int Id { get; set; }

    #endregion
  }
}
