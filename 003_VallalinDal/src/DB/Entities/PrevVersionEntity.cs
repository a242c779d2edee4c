/*
 * Maps the prev_version table as an NHibernate entity holding one version string and an
 * update-in-progress flag, with ids drawn from a database sequence.
 */
using NHibernate.Mapping.Attributes;

namespace Vallalin.Dal.DB.Entities
{
  [Class(Table = "prev_version")]
  public class PrevVersionEntity
  {
    [Id(Name = "Id", Column = "id", Generator = "sequence")]
    public virtual long Id { get; set; }

    [Property(Column = "value")]
    public virtual string Value { get; set; }

    [Property(Column = "update_in_progress")]
    public virtual bool UpdateInProgress { get; set; }
  }
}
