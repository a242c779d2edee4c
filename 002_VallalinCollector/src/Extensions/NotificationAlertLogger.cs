/*
 * Formats a list of alerts into one log line. The line holds a label for the kind of change, the
 * notification, host and device identifiers, and the current local time, followed by each alert's
 * rule, parameters and duration.
 */
using Vallalin.Dal.TextTemplates.HostEvents.Alerts;
using System.Text;

namespace Vallalin.Collector.Extensions;

public static class NotificationAlertLogger
{
    public static string ToLogString(this List<Alert> alerts, int notificationAlertId, int hostId, AlertChange change, string modelName, string deviceName, string serialNumber, DateTime? networkTime)
    {
        var sb = new StringBuilder();

        // Only four change kinds get a label; any other, such as UpdatedHostInfo, starts directly
        // with the identifiers.
        switch (change)
        {
            case AlertChange.NewAlert:
                sb.Append("new notification alert; ");
                break;
            case AlertChange.FinishedAlert:
                sb.Append("finished notification alert; ");
                break;
            case AlertChange.AddAlert:
                sb.Append("increased notification alert; ");
                break;
            case AlertChange.RemoveAlert:
                sb.Append("decreased notification alert; ");
                break;
        }

        sb.Append($"notification alert id = {notificationAlertId}; host id = {hostId}; modelName = {modelName}; deviceName = {deviceName}; serialNumber = {serialNumber}; date= {DateTime.Now}");

        foreach (var alert in alerts)
        {
            sb.Append($" rule = {alert.Rule}; parameters: ");

            foreach (var param in alert.Parameters)
            {
                sb.Append($"block name = {param.BlockName}, var name = {param.VarName}");
                // The index is printed only when present, so unindexed parameters omit it.
                if (param.VarIndex != null)
                    sb.Append($" var index = {param.VarIndex}");

                sb.Append($" current value = {param.CurrentValue}, current origin value = {param.CurrentOriginValue}, current status = {param.CurrentStatus}, current origin status = {param.CurrentOriginStatus};");
            }

            // Duration is taken relative to the networkTime passed by the caller.
            sb.Append($" duration = {alert.GetDuration(networkTime)}; ");
        }

        return sb.ToString();
    }
}
