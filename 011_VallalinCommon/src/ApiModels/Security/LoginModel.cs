/*
 * Carries a username and password pair as plain strings.
 */
namespace Vallalin.Common.ApiModels.Security
{
    public class LoginModel
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
