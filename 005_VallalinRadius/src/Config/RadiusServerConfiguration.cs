/*
 * Carries the RADIUS shared secret and server address as plain strings.
 */
namespace Vallalin.Radius.Config;

public class RadiusServerConfiguration
{
    public string Secret { get; set; }
    public string Address { get; set; }
}
