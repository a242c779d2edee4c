/*
 * Carries a serial, a manual serial, a MAC, a Guid and a license id together.
 */
using System;

namespace Vallalin.Common.ApiModels.Licensing
{
    public class LicenseRequestModel
    {
        public string SerialNumber { get; set; }
        public string ManualSerialNumber { get; set; }
        public string Mac { get; set; }
        public Guid Guid { get; set; }
        public string LicenseId { get; set; }
    }
}
