/*
 * Builds Russian-language text describing hosts. Dump turns an add-host request into a
 * comma-separated summary, resolving ids to names through the device model, group and catalog
 * services. DumpFullName gives a short label for a stored host.
 */
using System.Text;
using System.Threading.Tasks;
using Vallalin.Common.ApiModels.Host;
using Vallalin.Dal.DB.Entities;
using Vallalin.SharedLogic.Services;
using HostEntity = Vallalin.Dal.DB.Entities.HostEntity;

namespace Vallalin.SharedLogic.Dumpers;

public static class HostDumper
{
    public static async Task<string> Dump(AddHostModel model, DeviceModelService deviceModelService, GroupService groupService, CatalogService catalogService)
    {
        StringBuilder sb = new StringBuilder();

        // A ModelId of 0 skips the lookup. An id with no matching model also adds nothing, so both
        // type and model entries are absent.
        if (model.ModelId != 0)
        {
            DeviceModelEntity deviceModel = await deviceModelService.FindOne(model.ModelId);
            if (deviceModel != null)
            {
                sb.Append("Тип устройства:" + deviceModel.HostType.Name + ", ");
                sb.Append("Модель устройства:" + deviceModel.Name + ", ");
            }
        }

        sb.Append("IP:" + model.Ip + ", ");
        if (model.Name != null) sb.Append("Имя хоста:" + model.Name + ", ");
        if (model.SerialNumber != null) sb.Append("Серийный номер:" + model.SerialNumber + ", ");
        if (model.Mac != null) sb.Append("MAC:" + model.Mac + ", ");
        if (model.Mac2 != null) sb.Append("MAC2:" + model.Mac2 + ", ");
        if (model.ManagementLogin != null) sb.Append("Management Login:" + model.ManagementLogin + ", ");
        // Only the presence of a password is recorded; its value is written as ***.
        if (model.ManagementPassword != null) sb.Append("Management Password:***, ");
        if (model.ControllerIp2 != null) sb.Append("IP 2:" + model.ControllerIp2 + ", ");
        if (model.SnmpVersion != null) sb.Append("Версия SNMP:" + model.SnmpVersion + ", ");
        if (model.SnmpCommunity != null) sb.Append("SNMP Community:" + model.SnmpCommunity + ", ");

        // Rack position is written only when the rack group is found, so a position given with an
        // unknown rack id is omitted.
        if (model.RackId != null)
        {
            GroupEntity group = await groupService.GetGroup(model.RackId.Value);
            {
                if (group != null)
                {
                    sb.Append("Занимаемая стойка:" + group.Name + ", ");
                    if (model.PositionInRack != null)
                        sb.Append("Занимаемая позиция в стойке:" + model.PositionInRack.Value.ToString());
                }
            }
        }

        if (model.Description != null) sb.Append("Описание:" + model.Description + ", ");

        // The catalog is looked up on every call, because CatalogId is not optional here. The
        // entry is written as name with the id in parentheses.
        CatalogEntity catalog = await catalogService.GetAsEntity(model.CatalogId);
        sb.Append($"Каталог: {catalog.Name}({catalog.Id})");

        sb.Append($"Опрос с компенсацией ошибок: {model.ErrorCompensation}");

        if (!string.IsNullOrEmpty(model.Protocol))
        {
            sb.Append($"Протокол опроса: {model.Protocol}");
        }

        var result = sb.ToString();

        return result;
    }

    public static string DumpFullName(HostEntity host)
    {
        StringBuilder sb = new();

        sb.Append(host.HostType.DisplayName + " ");
        sb.Append(host.Model.Name + " ");
        if (host.Name != null) sb.Append("(" + host.Name + ") ");
        sb.Append(host.IpAddress);

        return sb.ToString();
    }
}
