namespace Vallalin.Common.Enums;

/// <summary>
/// Higher values mean a better connection. Comparisons may depend on this order.
/// </summary>
public enum AgentStatus
{
    NOT_CONNECTED = 0,
    CONNECTED_WITH_ERROR = 1,
    CONNECTED = 2,
    /// <summary>
    /// Not known yet (no data from the agent); below every connection state.
    /// </summary>
    Undefined = -1,
}
