/*
 * Describes a host: id, IP, name, OS version, serial and manual serial, status, Guid, activation
 * status, MAC, manual license id and agent status.
 */
using System;
using Vallalin.Common.Enums;

namespace Vallalin.Common.ApiModels.Host
{
    public class HostModel
    {
        public int Id { get; set; }

        public string Ip { get; set; }

        public string Name { get; set; }

        public string OsVersion { get; set; }

        public string SerialNumber { get; set; }

        public HostStatus Status { get; set; }

        public Guid Guid { get; set; }

        /// <summary>
        /// Kept as a plain string, unlike the typed Status property.
        /// </summary>
        public string ActivationStatus { get; set; }
        
        public string Mac { get; set; }
        
        public string ManualSerialNumber { get; set; }
        
        public string ManualLicenseId { get; set; }
        
        public AgentStatus AgentStatus { get; set; }
    }
}
