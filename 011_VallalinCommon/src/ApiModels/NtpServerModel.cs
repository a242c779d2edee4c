/*
 * Holds an on/off flag and an address string for an NTP server.
 */
namespace Vallalin.Common.ApiModels
{
    public class NtpServerModel
    {
        public bool Use { get; set; }

        public string Address { get; set; }
    }
}
