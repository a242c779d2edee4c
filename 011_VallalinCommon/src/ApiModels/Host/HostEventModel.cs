/*
 * Describes one host event: ids, name, a creation date and an optional host-side date, the
 * initiator and its IP, a severity, and an optional parent host, sensor, message, object,
 * attachment and status.
 */
using System;
using Vallalin.Common.Enums;

namespace Vallalin.Common.ApiModels.Host
{
    public class HostEventModel
    {
        public int Id { get; set; }

        public int HostId { get; set; }

        public string Name { get; set; }

        public DateTime CreateDate { get; set; }

        public string Description { get; set; }

        public DateTime? HostDate { get; set; }

        public string Initiator { get; set; }

        public string InitiatorIp { get; set; }

        public EventSeverity Severity { get; set; }
        public int? ParentHostId { get; set; }
        public string Sensor { get; set; }
        public string Message { get; set; }
        public string Object { get; set; }
        public long? AttachmentId { get; set; }
        public HostStatus? HostStatus { get; set; }
        /// <summary>
        /// Typed as HostStatus?, the same enum type as the HostStatus property above.
        /// </summary>
        public HostStatus? Type { get; set; }
    }
}
