/*
 * Represents one system event: its severity, date, name and description, who started it and from
 * which IP, and whether it has been read.
 */
using System;
using Vallalin.Common.Enums;

namespace Vallalin.Common.ApiModels
{
    public class SystemEventModel
    {
        public int Id { get; set; }

        public SystemEventSeverity Severity { get; set; }

        public DateTime Date { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string Initiator { get; set; }

        public string InitiatorIp { get; set; }

        public bool IsRead { get; set; }
    }
}
