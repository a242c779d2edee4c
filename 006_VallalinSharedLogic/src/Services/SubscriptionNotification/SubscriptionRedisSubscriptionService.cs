/*
 * Subscribes to the SubscriptionEvents channel in its constructor and forwards each received
 * SubscriptionEventArgs to the handlers of SubscriptionExecuted through AsyncEventRaiser.
 */
using System;
using System.Threading.Tasks;
using Vallalin.Common.Threading;
using Vallalin.Dal.Redis.Repositories;

namespace Vallalin.SharedLogic.Services.SubscriptionNotification;

public class SubscriptionRedisSubscriptionService
{
	public event Func<SubscriptionEventArgs, Task> SubscriptionExecuted;
	
	public SubscriptionRedisSubscriptionService(RedisPubSubRepository redisPubSubRepository)
	{
		redisPubSubRepository.Sub<SubscriptionEventArgs>(SubscriptionRedisNotificationChannels.SubscriptionEvents, OnSubscriptionEvent);
	}
	
	/// <summary>
	/// This is async void because it is bound as a void-returning callback. ConfigureAwait(false)
	/// keeps the continuation off any captured context.
	/// </summary>
	private async void OnSubscriptionEvent(SubscriptionEventArgs args)
	{
		await AsyncEventRaiser.SafeRaiseSequentiallyAsync(SubscriptionExecuted, args).ConfigureAwait(false);
	}
}
