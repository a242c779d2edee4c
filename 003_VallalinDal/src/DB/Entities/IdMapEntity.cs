/*
 * Maps id_map rows, each pairing a type id and a numeric id with a global unique id string. The
 * pair forms the key, and equality follows it.
 */
using System;
using NHibernate.Mapping.Attributes;

namespace Vallalin.Dal.DB.Entities
{
    [Class(Table = "id_map")]
    public class IdMapEntity
    {
        /// <summary>
        /// TypeId and NumericId form the composite key. NHibernate needs Equals and GetHashCode
        /// over the same pair to match instances with rows.
        /// </summary>
        [CompositeId(1)]
        [KeyProperty(2, Name = nameof(TypeId), Column = "type_id")]
        [KeyProperty(3, Name = nameof(NumericId), Column = "numeric_id")]
        [Column(Name = "numeric_id")]
        public virtual long NumericId { get; set; }

        [Column(Name = nameof(TypeId))] public virtual int TypeId { get; set; }

        [Property(Column = "global_unique_id", Index = "global_unique_id_idx")]
        public virtual string GlobalUniqueId { get; set; }

        protected bool Equals(IdMapEntity other)
        {
            return NumericId == other.NumericId && TypeId == other.TypeId;
        }

        public override bool Equals(object obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Objects of different runtime types never compare equal, even when they hold the same
            // key pair.
            if (obj.GetType() != GetType()) return false;
            return Equals((IdMapEntity) obj);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(NumericId, TypeId);
        }
    }
}
