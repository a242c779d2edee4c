/*
 * Publishes subscription events by passing each SubscriptionEventArgs to the Redis pub/sub
 * repository on the SubscriptionEvents channel name, which SubscriptionRedisSubscriptionService
 * also listens on.
 */
using Vallalin.Dal.Redis.Repositories;

namespace Vallalin.SharedLogic.Services.SubscriptionNotification;

public class SubscriptionRedisNotificationService
{
	private readonly RedisPubSubRepository _redisPubSubRepository;
	
	public SubscriptionRedisNotificationService(RedisPubSubRepository redisPubSubRepository)
	{
		_redisPubSubRepository = redisPubSubRepository;
	}

	public void Notify(SubscriptionEventArgs args)
	{
		_redisPubSubRepository.Pub(SubscriptionRedisNotificationChannels.SubscriptionEvents, args);
	}
}
