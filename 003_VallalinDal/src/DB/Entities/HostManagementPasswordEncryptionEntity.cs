using NHibernate.Mapping.Attributes;

namespace Vallalin.Dal.DB.Entities
{
    /// <summary>
    /// Table in the public schema of the raltevex catalog. Only an id is mapped.
    /// </summary>
    [ClassAttribute(Table = "host_management_password_encryption", Schema = "public", Catalog = "raltevex")]
    public class HostManagementPasswordEncryptionEntity
    {
        [Id(Column = "id", Name = nameof(Id), Generator = "sequence")]
        public virtual int Id { get; set; }
    }
}
