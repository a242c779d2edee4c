/*
 * Merges a newly evaluated alert list into the alert state stored as JSON on a notification alert
 * entity, and reports one kind of change. UpdateAlerts matches alerts by rule name, ignoring case.
 * It sorts them into started, parameter-changed and finished groups, then chooses one AlertChange
 * by priority. Finally it writes the merged state back and stamps the entity's modification time
 * in UTC. ReplaceParam is its helper for parameter changes.
 */
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.TextTemplates.HostEvents.Alerts;
using Newtonsoft.Json;

namespace Vallalin.Collector.Extensions;

public static class NotificationAlertEntityExtensions
{
    public static AlertChange UpdateAlerts(this NotificationAlertEntity entity,
        List<Alert> newAlerts, DateTime? networkTime)
    {
        var now = DateTime.Now;
        var prevAlerts = JsonConvert.DeserializeObject<AlertsInfo>(entity.Alerts);
        var result = AlertChange.NotChanged;

        List<Alert> alertStartTime = new List<Alert>();
        List<Alert> paramsUpdateAlerts = new List<Alert>();

        foreach (var newAlert in newAlerts)
        {
            // Rules match without regard to case, so "CpuHigh" and "cpuhigh" count as the same
            // alert.
            var prevAlertWithSameRule = prevAlerts.Alerts.FirstOrDefault(prev =>
                string.Equals(prev.Rule, newAlert.Rule, StringComparison.InvariantCultureIgnoreCase));
            var isParamsChanged = false;

            if (prevAlertWithSameRule == null)
            {
                alertStartTime.Add(newAlert);
            }
            else
            {
                // A changed minimum duration is copied onto the stored alert in place. It persists
                // even when no change is reported.
                if (newAlert.MinDurationInMinutes != prevAlertWithSameRule.MinDurationInMinutes)
                {
                    prevAlertWithSameRule.MinDurationInMinutes = newAlert.MinDurationInMinutes;
                }

                // Parameters are compared only by their set of VarIndex values, checked in both
                // directions. Stored {1,2} against new {1,2,3} is a change, but the same indices
                // with different values are not.
                foreach (var newParam in newAlert.Parameters)
                {
                    var prevParam = prevAlertWithSameRule.Parameters.FirstOrDefault(x => x.VarIndex == newParam.VarIndex);

                    if (prevParam == null)
                    {
                        isParamsChanged = true;
                        break;
                    }
                }

                if (!isParamsChanged)
                {
                    foreach (var prevParam in prevAlertWithSameRule.Parameters)
                    {
                        var newParam = newAlert.Parameters.FirstOrDefault(x => x.VarIndex == prevParam.VarIndex);

                        if (newParam == null)
                        {
                            isParamsChanged = true;
                            break;
                        }
                    }
                }

                if (isParamsChanged)
                {
                    paramsUpdateAlerts.Add(newAlert);
                }
            }
        }
        var finishedAlerts = new List<Alert>();
        foreach (var prevAlert in prevAlerts.Alerts)
        {
            if (!newAlerts.Any(alert => string.Equals(alert.Rule, prevAlert.Rule, StringComparison.InvariantCultureIgnoreCase)))
            {
                finishedAlerts.Add(prevAlert);
            }
        }

        // A start outranks finishing and updating. A new alert counts once it has no minimum
        // duration or has lasted that long. A stored untriggered alert counts once it reaches its
        // minimum. Both are measured against networkTime.
        if (alertStartTime.Any(x =>
                !x.MinDurationInMinutes.HasValue || x.GetDuration(networkTime).TotalMinutes >= x.MinDurationInMinutes.Value)
            || prevAlerts.Alerts.Any(x =>
                    !x.Triggered && (!x.MinDurationInMinutes.HasValue
                        || x.GetDuration(networkTime).TotalMinutes >= x.MinDurationInMinutes.Value)))
        {
             // NewAlert when nothing was triggered before, otherwise AddAlert.
             result = prevAlerts.AnyTriggered == false ? AlertChange.NewAlert : AlertChange.AddAlert;
        }
        else if (finishedAlerts.Any())
        {
            result = AlertChange.RemoveAlert;
        }
        else if (paramsUpdateAlerts.Any())
        {
            result = AlertChange.UpdatedHostInfo;
            foreach (var alert in paramsUpdateAlerts)
            {
                // Parameter changes are stored only in this branch.
                ReplaceParam(alert, prevAlerts);
            }
        }

        // Finished alerts are dropped and started ones appended whatever result was chosen.
        foreach (var alert in finishedAlerts)
        {
            prevAlerts.Alerts.Remove(alert);
        }
        prevAlerts.Alerts.AddRange(alertStartTime);
        
        entity.Alerts = JsonConvert.SerializeObject(prevAlerts);
        entity.LastModifiedDate = now.ToUniversalTime();

        return result;
    }

    /// <summary>
    /// Replaces the stored alert that has the same rule with the new one, marked triggered, which
    /// moves it to the end of the list.
    /// </summary>
    private static void ReplaceParam(Alert newAlert, AlertsInfo alertsInfo)
    {
        var previousAlert = alertsInfo.Alerts.FirstOrDefault(prev =>
            string.Equals(prev.Rule, newAlert.Rule, StringComparison.InvariantCultureIgnoreCase));
        newAlert.Triggered = true;
        
        alertsInfo.Alerts.Remove(previousAlert);
        alertsInfo.Alerts.Add(newAlert);
    }
}
