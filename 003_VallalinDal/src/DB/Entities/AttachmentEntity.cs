/*
 * Maps rows of public.attachments, each holding a file's name, extension and raw bytes under a
 * sequence-generated long id.
 */
using NHibernate.Mapping.Attributes;

namespace Vallalin.Dal.DB.Entities
{
    /// <summary>
    /// The catalog named here is removed by DbContext when it loads the mappings.
    /// </summary>
    [Class(Table = "attachments", Schema = "public", Catalog = "raltevex")]
    public class AttachmentEntity
    {
        [Id(Name = nameof(Id), Column = "id", Generator = "sequence")]
        public virtual long Id { get; set; }

        [Property(Column = "name")]
        public virtual string Name { get; set; }

        [Property(Column = "ext")]
        public virtual string Ext { get; set; }

        [Property(Column = "data")]
        public virtual byte[] Data { get; set; }
    }
}
