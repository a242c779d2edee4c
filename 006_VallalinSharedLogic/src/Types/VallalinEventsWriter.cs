/*
 * Builds CSV text for host events. The header and each row emit the optional device-time column
 * under the same flag, so both calls must pass the same value for the columns to line up: seven
 * columns without it, eight with it.
 */
using System.Text;
using System.Collections.Generic;
using Vallalin.Common;
using Vallalin.Common.Extensions;
using Vallalin.Dal.DB.Entities;

namespace Vallalin.SharedLogic.Types
{
    public static class VallalinEventsWriter
    {
        public static void WriteHeaderForVallalinEvents(StringBuilder sb, bool supportDeviceTime)
        {
            sb.Append("Дата (UTC)");
            sb.Append(",");

            if (supportDeviceTime)
            {
                sb.Append("Дата на устройстве (UTC)");
                sb.Append(",");
            }

            sb.Append("Сенсор");
            sb.Append(",");
            sb.Append("Статус устройства");
            sb.Append(",");
            sb.Append("Сообщение");
            sb.Append(",");
            sb.Append("Объект");
            sb.Append(",");
            sb.Append("Device ID");
            sb.Append(",");
            sb.Append("Тип");
            sb.AppendLine();
        }

        public static void WriteEvents(StringBuilder sb, IEnumerable<HostEventEntity> hostEvents, bool supportDeviceTime)
        {
            foreach (var he in hostEvents)
            {
                sb.Append(he.CreateDate.ToLocalTime());
                sb.Append(",");

                if (supportDeviceTime)
                {
                    // A null HostDate appends nothing, leaving that cell empty while keeping the
                    // separator.
                    sb.Append(he.HostDate?.ToUniversalTime());
                    sb.Append(",");
                }

                sb.Append(he.Sensor.ToCsvCell());
                sb.Append(",");
                // The host status is written by enum name, or as an empty cell when the event has
                // none.
                sb.Append(he.GetHostStatus().HasValue ? he.GetHostStatus().Value.ToString("G") : string.Empty);
                sb.Append(",");
                sb.Append(he.Message.ToCsvCell());
                sb.Append(",");
                // Without a host name, the object column falls back to the model name and IP
                // joined by a colon, so model M at IP A gives "M:A".
                sb.Append((!string.IsNullOrEmpty(he.Host.Name) ? he.Host.Name : he.Host.Model.Name + ":" + he.Host.IpAddress).ToCsvCell());
                sb.Append(",");
                sb.Append(he.Host.Guid.ToString().ToCsvCell());
                sb.Append(",");
                sb.Append(he.Type);
                sb.AppendLine();
            }
        }
    }
}
