/*
 * Carries a user id and a new password under the JSON names userId and newPassword.
 */
using Newtonsoft.Json;

namespace Vallalin.Common.ApiModels.User
{
    public class UserPasswordModel
    {
        [JsonProperty("userId")]
        public int UserId { set; get; }
        [JsonProperty("newPassword")]
        public string NewPassword { set; get; }
    }
}
