/*
 * Maps license rows as pairs of a string key and a string value, with no generator declared for
 * the key.
 */
using System.Numerics;
using NHibernate.Mapping.Attributes;

namespace Vallalin.Dal.DB.Entities
{
    [Class(Table = "license")]
    public class LicenseEntity
    {
        [Id(Column = "id", Name = nameof(Id))]
        public virtual string Id { get; set; }

        [Property(Column = "value")]
        public virtual string Value { get; set; }
    }
}
