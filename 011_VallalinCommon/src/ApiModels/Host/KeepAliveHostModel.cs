/*
 * Carries a host's Guid, name, OS version, serial number, agent version and MAC address in one
 * flat object.
 */
using System;

namespace Vallalin.Common.ApiModels.Host
{
    public class KeepAliveHostModel
    {
        public Guid Guid { get; set; }

        public string Name { get; set; }

        public string OsVersion { get; set; }

        public string SerialNumber { get; set; }

        public string AgentVersion { get; set; }
        
        public string MacAddress { get; set; }
    }
}
