/*
 * Records one event of a schedule, linked by ScheduleId, with short and full descriptions, a
 * creation date, and an optional status, host date and attachment id.
 */
using System;
using Vallalin.Common.Enums;

namespace Vallalin.Common.ApiModels.Schedule
{
    public class ScheduleEventModel
    {
        public int Id { get; set; }

        public int ScheduleId { get; set; }
        
        public string ShortDescription { get; set; }
        
        public string Description { get; set; }
        
        public DateTime CreateDate { get; set; }

        public ScheduleStatus? Status { get; set; }
        public DateTime? HostDate { get; set; }
        public long? AttachmentId { get; set; }
    }
}
