/*
 * Describes one license: ids, activation state and UTC date, serial, manual serial and MAC,
 * free-form string parameters, support level and expiry, agent name, license expiry, a device
 * limit and a support token.
 */
using System;
using System.Collections.Generic;
using Vallalin.Common.Enums;

namespace Vallalin.Common.ApiModels.Licensing
{
    public class LicenseInfo
    {
        public int LicenseAgentId { get; set; }

        public string LicenseId { get; set; }

        public bool IsActivated { get; set; }

        public string SerialNumber { get; set; }

        public string ManualSerialNumber { get; set; }

        public string Mac { get; set; }

        public Guid Uid { get; set; }

        public DateTime? ActivationDateUtc { get; set; }

        public Dictionary<string, string> Params { get; set; }

        public SupportLevel? SupportLevel { get; set; }

        public DateTime? SupportExpirationDateUtc { get; set; }
        
        public string AgentName { get; set; }
        public DateTime? ExpirationDateUtc { get; set; }
        /// <summary>
        /// Declared as uint, so the device limit cannot be negative.
        /// </summary>
        public uint MaxDeviceCount { get; set; }
        public string SupportToken { get; set; }
    }
}
