/*
 * Maps a host status to the subscription event for a parameter status change.
 */
using Vallalin.Common.Enums;

namespace Vallalin.Common.Extensions
{
    public static class HostStatusExtensions
    {
        /// <summary>
        /// OK, WARNING and CRITICAL each map to their own event. Every other status falls to the
        /// default branch and returns SubscriptionEvents.None.
        /// </summary>
        public static SubscriptionEvents ToSubscriptionEvents(this HostStatus parameterStatus)
        {
            switch (parameterStatus)
            {
                case HostStatus.OK:
                    return SubscriptionEvents.ParameterStatusChangedToOk;
                case HostStatus.WARNING:
                    return SubscriptionEvents.ParameterStatusChangedToWarning;
                case HostStatus.CRITICAL:
                    return SubscriptionEvents.ParameterStatusChangedToCritical;
                default:
                    return SubscriptionEvents.None;
            }
        }
    }
}
