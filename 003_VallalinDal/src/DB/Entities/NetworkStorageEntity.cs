/*
 * Maps network_storage, which records a server and a path along with optional login and password
 * columns.
 */
using NHibernate.Mapping.Attributes;

namespace Vallalin.Dal.DB.Entities
{
    [Class(Table = "network_storage")]
    public class NetworkStorageEntity
    {
        [Id(Column = "id", Name = nameof(Id))]
        public virtual long Id { get; set; }

        [Property(Column = "server")]
        public virtual string Server { get; set; }

        [Property(Column = "path")]
        public virtual string Path { get; set; }

        /// <summary>
        /// Login and Password are explicitly nullable, so a storage entry can be saved without
        /// credentials.
        /// </summary>
        [Property(Column = "login", NotNull = false)]
        public virtual string Login { get; set; }

        [Property(Column = "password", NotNull = false)]
        public virtual string Password { get; set; }
    }
}
