/*
 * Maps prepare_system rows, each holding a sequence-generated long id and a single boolean value.
 */
using NHibernate.Mapping.Attributes;

namespace Vallalin.Dal.DB.Entities
{
    [Class(Table = "prepare_system")]
    public class PrepareSystemEntity
    {
        [Id(Column = "id", Name = nameof(Id), Generator = "sequence")]
        public virtual long Id { get; set; }

        [Property(Column = "value")]
        public virtual bool Value { get; set; }
    }
}
