using System;
using Vallalin.Common.Enums;
using Vallalin.Inventory.Data;
using Vallalin.Inventory.Data.State;

namespace Vallalin.SharedLogic.Polling;

/// <summary>
/// Result of polling one host. Data and State are not set by the constructor and remain null until
/// assigned. A result built without the exception flag is one that ends the poll (exception true).
/// </summary>
public class CollectedHostResult
{
    public CollectedHostResult(int hostId, string hostType, string formFactor, HostStatus hostStatus, string message, bool exception = true)
    {
        Exception = exception;
        HostStatus = hostStatus;
        Message = message;
        HostType = hostType;
        HostId = hostId;
        FormFactor = formFactor;
    }

    public bool Exception { get; set; }
    public HostStatus HostStatus { get; set; }
    public string Message { get; set; }
    public CollectedDeviceData Data { get; set; }
    public StateInfo  State { get; set; }
    public string HostType { get; set; }
    public int HostId { get; set; }
    public string FormFactor { get; set; }
    /// <summary>
    /// Not set by the constructor, so it is false unless assigned.
    /// </summary>
    public bool GuidChanged { get; set; }
}
