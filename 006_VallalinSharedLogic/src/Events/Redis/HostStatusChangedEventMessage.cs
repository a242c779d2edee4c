/*
 * Carries one host status change event as public fields: sensor, text, subscription event, an
 * optional status and parameter code, and a flag to skip host status. The two optional constructor
 * arguments default to null.
 */
using Vallalin.Common.Enums;

namespace Vallalin.SharedLogic.Events.Redis;

public class HostStatusChangedEventMessage
{
    public string sensor;
    public string message;
    public bool skipHostStatus;
    public SubscriptionEvents subscriptionEvent;
    public HostStatus? eventStatus;
    public string parameterCode;

    public HostStatusChangedEventMessage(string sensor, string message, bool skipHostStatus, SubscriptionEvents subscriptionEvent, HostStatus? eventStatus = null, string parameterCode = null)
    {
        this.sensor = sensor;
        this.message = message;
        this.skipHostStatus = skipHostStatus;
        this.subscriptionEvent = subscriptionEvent;
        this.eventStatus = eventStatus;
        this.parameterCode = parameterCode;
    }
}
