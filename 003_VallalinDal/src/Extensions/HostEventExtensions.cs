/*
 * Builds the API view of a host event, turning the stored status and type values into enums
 * through the entity's getters.
 */
using Vallalin.Common.ApiModels.Host;
using Vallalin.Dal.DB.Entities;

namespace Vallalin.Dal.Extensions
{
    public static class HostEventExtensions
    {
        public static HostEventModel ToModel(this HostEventEntity entity)
        {
            // entity.Host is dereferenced for both host ids, so it must be loaded; Severity is
            // cast by number, so stored values must match the EventSeverity numbering.
            return new HostEventModel
            {
                Id = entity.Id,
                HostId = entity.Host.Id,
                ParentHostId = entity.Host.ParentHostId,
                Sensor = entity.Sensor,
                CreateDate = entity.CreateDate,
                HostStatus = entity.GetHostStatus(),
                Message = entity.Message,
                HostDate = entity.HostDate,
                Object = entity.Object,
                AttachmentId = entity.AttachmentId,
                Type = entity.GetEventType(),
                Name = entity.Name,
                Description = entity.Description,
                InitiatorIp = entity.InitiatorIp,
                Severity = (Vallalin.Common.Enums.EventSeverity)entity.Severity,
            };
        }
    }
}
