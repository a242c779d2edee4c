/*
 * Read-only data shapes passed to a Mustache template for an alert notification email: a device
 * header with a list of alerts, each alert holding its rule, an already formatted duration string
 * and its parameters. Only AlertParameterTemplate adds logic, namely its Show flags.
 */
using System.Collections.Generic;
using Vallalin.Dal.TextTemplates.HostEvents.Alerts;

namespace Vallalin.Dal.TextTemplates.HostEvents.Templates.Mustache.Models;

public class NotificationAlertEmailBodyTemplateModel
{
    public List<AlertTemplate> Alerts { get; }
    public AlertChange Change { get; }
    public string DeviceModel { get; }
    public string DeviceName { get; }
    public string SerialNumber { get; }

    /// <summary>
    /// Stores the arguments exactly as given. A null alerts list stays null, and the template then
    /// sees no list.
    /// </summary>
    public NotificationAlertEmailBodyTemplateModel(List<AlertTemplate> alerts, AlertChange change, string deviceModel, string deviceName, string serialNumber)
    {
        Alerts = alerts;
        Change = change;
        DeviceModel = deviceModel;
        DeviceName = deviceName;
        SerialNumber = serialNumber;
    }
}

public class AlertTemplate
{
    public string Rule { get; }
    public string Duration { get; }
    public List<AlertParameterTemplate> Parameters { get; }

    /// <summary>
    /// Duration is taken as finished text, so any formatting of a TimeSpan happens before this
    /// constructor.
    /// </summary>
    public AlertTemplate(string rule, string duration, List<AlertParameterTemplate> parameters)
    {
        Rule = rule;
        Duration = duration;
        Parameters = parameters;
    }
}

/// <summary>
/// Has the same fields as AlertParameter. Each Show flag is true when its value is not null, so a
/// Mustache section can omit an index or a previous value that is absent. An empty string still
/// counts as present.
/// </summary>
public class AlertParameterTemplate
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
    public bool ShowIndex => VarIndex != null;
    public bool ShowPreviousStatus => PreviousStatus != null;
    public bool ShowPreviousValue => PreviousValue != null;
    public bool ShowPreviousOriginStatus => PreviousOriginStatus != null;
    public bool ShowPreviousOriginValue => PreviousOriginValue != null;

    /// <summary>
    /// All fourteen arguments are positional strings, so order matters. Current origin value comes
    /// before current origin status, while for the previous pair status comes before value.
    /// </summary>
    public AlertParameterTemplate(string blockDescription, string blockStatus, string varDescription, string varIndex, string currentStatus, string currentValue, string currentOriginValue, string currentOriginStatus, string blockName, string varName, string previousStatus, string previousValue, string previousOriginStatus, string previousOriginValue)
    {
        BlockDescription = blockDescription;
        BlockStatus = blockStatus;
        VarDescription = varDescription;
        VarIndex = varIndex;
        CurrentStatus = currentStatus;
        CurrentValue = currentValue;
        CurrentOriginValue = currentOriginValue;
        CurrentOriginStatus = currentOriginStatus;
        BlockName = blockName;
        VarName = varName;
        PreviousStatus = previousStatus;
        PreviousValue = previousValue;
        PreviousOriginStatus = previousOriginStatus;
        PreviousOriginValue = previousOriginValue;
    }
}
