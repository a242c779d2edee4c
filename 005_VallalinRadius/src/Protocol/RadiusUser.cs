/*
 * Pairs a user name with the password stored as its Cleartext-Password value.
 */
namespace Vallalin.Radius.Protocol
{
    public class RadiusUser
    {
        public string UserName { get; set; }
        
        public string Password { get; set; }
    }
}
