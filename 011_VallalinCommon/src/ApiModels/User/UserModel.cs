/*
 * Maps a user account to JSON with camelCase names set by JsonProperty: id, credentials, contact
 * data, role string, optional create and update dates, domain id, blocked and auto-created flags,
 * an optional owned device count, username with domain and a Telegram flag.
 */
using System;
using Newtonsoft.Json;

namespace Vallalin.Common.ApiModels.User
{
    public class UserModel
    {
        [JsonProperty("id")]
        public int Id { get; set; }
        [JsonProperty("username")]
        public string Username { get; set; }
        [JsonProperty("password")]
        public string Password { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("email")]
        public string Email { get; set; }
        [JsonProperty("phone")]
        public string Phone { get; set; }
        [JsonProperty("role")]
        public string Role { get; set; }        
        /// <summary>
        /// Nullable, so a user without a recorded date serializes it as null.
        /// </summary>
        [JsonProperty("createDate")]
        public DateTime? CreateDate { get; set; }
        [JsonProperty("updateDate")]
        public DateTime? UpdateDate { get; set; }
        [JsonProperty("domainId")]
        public int DomainId { get; set; }
        [JsonProperty("isBlocked")]
        public bool IsBlocked { get; set; }
        [JsonProperty("isAutoCreated")]
        public bool IsAutoCreated { get; set; }
        /// <summary>
        /// Declared as long?, so a missing count stays null rather than 0.
        /// </summary>
        [JsonProperty("ownedDeviceCount")]
        public long? OwnedDeviceCount { get; set; }
        [JsonProperty("usernameWithDomain")]
        public string UsernameWithDomain { get; set; }
        [JsonProperty("isTelegramAvailable")]
        public bool IsTelegramAvailable { get; set; }
    }
}
