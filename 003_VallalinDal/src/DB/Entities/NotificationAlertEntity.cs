/*
 * Maps notification_alert rows, each holding a host's alerts as one required string, plus the time
 * of the last change and a finished flag.
 */
using System;
using NHibernate.Mapping.Attributes;

namespace Vallalin.Dal.DB.Entities
{
    [Class(Table = "notification_alert")]
    public class NotificationAlertEntity
    {
        [Id(Column = "id", Name = nameof(Id), Generator = "sequence")]
        public virtual int Id { get; set; }
        
        /// <summary>
        /// HostId is a bare integer rather than an association, so loading an alert never loads a
        /// HostEntity.
        /// </summary>
        [Property(Column = "host_id", NotNull = true)]
        public virtual int HostId { get; set; }

        [Property(Column = "last_modified_date", NotNull = true)]
        public virtual DateTime LastModifiedDate { get; set; }

        [Property(Column = "alerts", NotNull = true)]
        public virtual string Alerts { get; set; }

        [Property(Column = "finished", NotNull = true)]
        public virtual bool Finished { get; set; }
    }
}
