/*
 * Carries a user's display data: username, role, name, e-mail, phone, username with domain, and a
 * Telegram availability flag.
 */
namespace Vallalin.Common.ApiModels.User
{
    public class UserGuiInfoModel
    {
        public string Username { get; set; }

        public string Role { get; set; }

        public string Name { get; set; }

        public string Email { get; set; }

        public string Phone { get; set; }

        public string UsernameWithDomain { get; set; }

        public bool IsTelegramAvailable { get; set; }
    }
}
