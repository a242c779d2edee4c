/*
 * Carries a host's state, serial number and MAC values, each paired with a boolean flag.
 */
namespace Vallalin.Dal.Repositories.Host
{
    public class HostParametersUpdateInfo
    {
        public string State { get; set; }
        public bool UpdateState { get; set; }
        public string SerialNumber { get; set; }
        public bool UpdateSerialNumber { get; set; }
        public string Mac { get; set; }
        public bool UpdateMac { get; set; }
    }
}
