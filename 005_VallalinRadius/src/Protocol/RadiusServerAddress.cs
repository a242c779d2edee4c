/*
 * Carries an IP string and port, joined as ip:port for radtest.
 */
namespace Vallalin.Radius.Protocol
{
    public class RadiusServerAddress
    {
        public string Ip { get; set; }
        
        public int Port { get; set; }
    }
}
