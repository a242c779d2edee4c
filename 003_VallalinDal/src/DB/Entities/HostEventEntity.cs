/*
 * Maps a row of host_event, an event recorded for a host together with its status, message,
 * severity and initiator. Status and type are stored as nullable integer columns. GetHostStatus
 * and GetEventType cast them to HostStatus and cache the result. Object carries no mapping
 * attribute, so it is never read from or written to the table.
 */
using System;
using NHibernate.Mapping.Attributes;
using Vallalin.Common.Enums;
using X = Newtonsoft.Json;

namespace Vallalin.Dal.DB.Entities
{
    [Class(Table = "host_event")]
    public class HostEventEntity
    {
        /// <summary>
        /// Each cache gets a value only after its column was non-null. A null column is checked
        /// again on every call.
        /// </summary>
        private HostStatus? _hostStatus;
        private HostStatus? _type;

        [Id(Column = "id", Name = nameof(Id), Generator = "sequence")]
        public virtual int Id { get; set; }

        [ManyToOne(Column = "host_id", Lazy = Laziness.Proxy)]
        public virtual HostEntity Host { get; set; }

        [Property(Column = "sensor")]
        public virtual string Sensor { get; set; }

        [Property(Column = "host_status")]
        public virtual int? HostStatus { get; set; }

        [Property(Column = "message")]
        public virtual string Message { get; set; }

        [Property(Column = "create_date")]
        public virtual DateTime CreateDate { get; set; }

        [Property(Column = "host_date")]
        public virtual DateTime? HostDate { get; set; }

        [Property(Column = "attachment_id")]
        public virtual long? AttachmentId { get; set; }

        [Property(Column = "type")]
        public virtual int? Type { get; set; }

        public virtual string Object { get; set; }

        [Property(Column = "parameter_code")]
        public virtual string ParameterCode { get; set; }

        [Property(Column = "active_parameter_id")]
        public virtual bool? IsActiveParameterId { get; set; }

        [Property(Column = "name")]
        public virtual string Name { get; set; }

        [Property(Column = "description")]
        public virtual string Description { get; set; }

        [Property(Column = "severity", NotNull = true)]
        public virtual int Severity { get; set; }

        [Property(Column = "severity_str")]
        public virtual string SeverityStr { get; set; }

        [Property(Column = "initiator_id")]
        public virtual int? InitiatorId { get; set; }

        [Property(Column = "initiator_ip")]
        public virtual string InitiatorIp { get; set; }

        /// <summary>
        /// Casts the stored integer straight to HostStatus without a range check, so a number not
        /// named in the enum is returned as that raw enum value.
        /// </summary>
        public virtual HostStatus? GetHostStatus()
        {
            if (!_hostStatus.HasValue)
            {
                if (HostStatus != null)
                {
                    _hostStatus = (HostStatus?)HostStatus.Value;
                }
            }
            return _hostStatus;
        }

        /// <summary>
        /// Reads the type column but still returns HostStatus, using the same cast-and-cache steps
        /// as GetHostStatus.
        /// </summary>
        public virtual HostStatus? GetEventType()
        {
            if (!_type.HasValue)
            {
                if (Type != null)
                {
                    _type = (HostStatus?)Type.Value;
                }
            }

            return _type;
        }
    }
}
