/*
 * Carries one subscription event for a host, with a short message, a full message and the event
 * time. All values are set once in the constructor and exposed read-only.
 */
using System;
using Vallalin.Common.Enums;

namespace Vallalin.SharedLogic.Services.SubscriptionNotification;

public class SubscriptionEventArgs : EventArgs
{
	public int HostId { get; }
	public SubscriptionEvents SubscriptionEvent { get; }
	public string ShortMessage { get; }
	public string FullMessage { get; }
	public DateTime EvenDateTime { get; }
	
	public SubscriptionEventArgs(int hostId, SubscriptionEvents subscriptionEvent, string shortMessage, string fullMessage, DateTime evenDateTime)
	{
		HostId = hostId;
		SubscriptionEvent = subscriptionEvent;
		ShortMessage = shortMessage;
		FullMessage = fullMessage;
		EvenDateTime = evenDateTime;
	}
}
