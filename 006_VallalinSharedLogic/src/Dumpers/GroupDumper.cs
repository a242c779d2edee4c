/*
 * Builds a Russian-language one-line summary of a group: its type, optional description,
 * attributes as "name:value" and hosts with id, model and rack position.
 */
using Vallalin.Dal.DB.Entities;
using System.Text;

namespace Vallalin.SharedLogic.Dumpers;

public static class GroupDumper
{
    public static string Dump(GroupEntity groupEntity)
    {
        StringBuilder sb = new StringBuilder();

        sb.Append("Параметры группы: Тип группы: " + groupEntity.GroupType.Name + ", ");

        if (groupEntity.Description != null) sb.Append("Описание:" + groupEntity.Description + ", ");

        if (groupEntity.Attributes != null)
        {
            for (int i = 0; i < groupEntity.Attributes.Count; i++)
            {
                string separator = ", ";
                // The last attribute drops its trailing comma only when no host list follows. Two
                // attributes and no hosts give "A:1, B:2", while with hosts the text continues
                // "B:2, " and then the host list.
                if (i == groupEntity.Attributes.Count - 1 && (groupEntity.Hosts == null || groupEntity.Hosts.Count == 0))
                {
                    separator = "";
                }

                sb.Append(groupEntity.Attributes[i].Name + ":" + groupEntity.Attributes[i].Value + separator);
            }
        }

        if (groupEntity.Hosts != null && groupEntity.Hosts.Count > 0)
        {
            sb.Append("Список устройств: ");
            int hostsCounter = 0;
            foreach (HostEntity hostEntity in groupEntity.Hosts)
            {
                if (hostsCounter > 0) sb.Append(", ");
                // A host with no rack position gets "Позиция=" with an empty value.
                sb.Append("ID=" + hostEntity.Id.ToString() + " Модель=" + hostEntity.Model.Name + " Позиция=" + (hostEntity.PositionInRack != null ? hostEntity.PositionInRack.Value.ToString() : ""));
                hostsCounter++;
            }

        }

        return sb.ToString();
    }
}
