/*
 * Records a host's status as text with an update timestamp; Id and UpdateDate are set only by a
 * constructor.
 */
using System;
using Vallalin.Common.Enums;

namespace Vallalin.Common.ApiModels.Host
{
    public class HostStatusDataDTO
    {
        public int Id { get; }

        public string Status { get; set; }

        public DateTime UpdateDate { get; }

        /// <summary>
        /// Leaves Id at 0 and Status null, and stamps the current UTC time.
        /// </summary>
        public HostStatusDataDTO()
        {
            UpdateDate = DateTime.UtcNow;
        }

        public HostStatusDataDTO(int id, HostStatus status)
        {
            Id = id;
            // The "G" format stores the enum member's name rather than its number.
            Status = status.ToString("G");
            UpdateDate = DateTime.UtcNow;
        }

        public HostStatusDataDTO(int id, HostStatus status, string info) : this(id, status)
        {
        }

        public HostStatusDataDTO(int id, string status, string info, DateTime time)
        {
            Id = id;
            Status = status;
            UpdateDate = time;
        }
    }
}
