/*
 * Holds the data of one alert rule and its matched parameters, plus a list wrapper for several
 * alerts. The only behaviour is GetDuration, which measures from StartDate either to a supplied
 * network time or to the local clock.
 */
using System;
using System.Collections.Generic;
using log4net;

namespace Vallalin.Dal.TextTemplates.HostEvents.Alerts;

public class Alert
{
    public string Rule { get; set; }
    /// <summary>
    /// Starts as an empty list, so callers can add parameters without a null check.
    /// </summary>
    public List<AlertParameter> Parameters { get; set; } = new List<AlertParameter>();
    public int? MinDurationInMinutes { get; set; }
    public DateTime StartDate { get; set; }
    public bool Triggered { get; set; }
    public bool NtpTimeInUse { get; set; }

    /// <summary>
    /// Example with StartDate 10:00. When NtpTimeInUse is set and networkTime is 10:25, the result
    /// is 25 minutes. When NtpTimeInUse is not set, the result is DateTime.Now minus 10:00, and
    /// networkTime is ignored. When NtpTimeInUse is set but networkTime is null, an error is logged
    /// and zero is returned.
    /// </summary>
    public TimeSpan GetDuration(DateTime? networkTime)
    {
        if (NtpTimeInUse && networkTime != null)
        {
            return networkTime.Value - StartDate;
        }

        if (!NtpTimeInUse)
        {
            return DateTime.Now - StartDate;
        }

        Log.Error("Not possible to get NTP server time to calculate duration for alert with rule: " + Rule);
        return TimeSpan.Zero;
    }

    private static readonly ILog Log = LogManager.GetLogger(typeof(Alert));
}

public class AlertParameter
{
    public string BlockDescription { get; set; }
    public string BlockStatus { get; set; }
    public string VarDescription { get; set; }
    public string VarIndex { get; set; }
    public string CurrentStatus { get; set; }
    public string CurrentValue { get; set; }
    public string CurrentOriginValue { get; set; }
    public string CurrentOriginStatus { get; set; }
    public string BlockName { get; set; }
    public string VarName { get; set; }
    public string PreviousStatus { get; set; }
    public string PreviousValue { get; set; }
    public string PreviousOriginStatus { get; set; }
    public string PreviousOriginValue { get; set; }
}

public class AlertsInfo
{
    public List<Alert> Alerts { get; set; } = new List<Alert>();
    /// <summary>
    /// Stored on its own and not computed from each Alert's Triggered value.
    /// </summary>
    public bool AnyTriggered { get; set; }
}
