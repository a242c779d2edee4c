/*
 * Stores a text note on a group, with the author's user name and optional creation and update
 * times.
 */
using System;
using JsonPropertyAttribute = Newtonsoft.Json.JsonPropertyAttribute;

namespace Vallalin.Common.ApiModels
{
    public class GroupNoteModel
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        /// <summary>
        /// A public field rather than a property, yet Newtonsoft still reads and writes it through
        /// the attribute.
        /// </summary>
        [JsonProperty("note")]
        public string Note;

        [JsonProperty("groupId")]
        public int GroupId { get; set; }
        
        [JsonProperty("username")]
        public string UserName { get; set; }

        /// <summary>
        /// Both timestamps are nullable and stay null when the JSON omits them.
        /// </summary>
        [JsonProperty("createDate")]
        public DateTime? CreateDate { get; set; }
        [JsonProperty("updateDate")]
        public DateTime? UpdateDate { get; set; }
    }
}
