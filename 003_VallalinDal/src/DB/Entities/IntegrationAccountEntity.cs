/*
 * Maps integration_account, a named login and password that hosts point to through
 * integration_account_id. Name, login and password are required, with length limits of 50, 15 and
 * 50, and the optional description may hold up to 500 characters.
 */
using System;
using NHibernate.Mapping.Attributes;

namespace Vallalin.Dal.DB.Entities
{
    [Class(Table = "integration_account")]
    public class IntegrationAccountEntity
    {
        [Id(Column = "id", Name = nameof(Id), Generator = "sequence")]
        public virtual int Id { get; set; }

        [Property(Column = "name", NotNull = true, Length = 50)]
        public virtual string Name { get; set; }

        [Property(Column = "login", NotNull = true, Length = 15)]
        public virtual string Login { get; set; }

        [Property(Column = "password", NotNull = true, Length = 50)]
        public virtual string Password { get; set; }

        [Property(Column = "description", NotNull = false, Length = 500)]
        public virtual string Description { get; set; }

        /// <summary>
        /// Guid is an ordinary mapped column, not the key.
        /// </summary>
        [Property(Column ="guid")]
        public virtual System.Guid Guid { get; set; }
    }
}
