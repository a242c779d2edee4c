/*
 * Holds the channel name on which subscription events are both published and received.
 */
namespace Vallalin.SharedLogic.Services.SubscriptionNotification;

public static class SubscriptionRedisNotificationChannels
{
	public static string SubscriptionEvents = "subscriptionEvents";
}
