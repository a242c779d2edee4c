/*
 * Listens on the four host channels and turns each received host id into a HostActionExecuted
 * event tagged with the matching action. The constructor registers every subscription, so a
 * handler attached later gets only messages that arrive after it is attached.
 */
using Vallalin.Common.Threading;
using Vallalin.Dal.Redis;
using Vallalin.Dal.Redis.Repositories;

namespace Vallalin.SharedLogic.Services.HostNotification;


public class HostRedisSubscriptionService
{
	/// <summary>
	/// Handlers return a Task, so the raiser can await each of them instead of firing and
	/// forgetting.
	/// </summary>
	public event Func<HostActionEventArgs, Task>? HostActionExecuted;


	public HostRedisSubscriptionService(RedisPubSubRepository redisPubSubRepository)
	{
		redisPubSubRepository.Sub<int>(HostRedisNotificationChannels.HostAdded, OnHostAdded);
		redisPubSubRepository.Sub<int>(HostRedisNotificationChannels.HostRemoved, OnHostRemoved);
		redisPubSubRepository.Sub<int>(HostRedisNotificationChannels.HostUpdated, OnHostUpdated);
		redisPubSubRepository.Sub<int>(HostRedisNotificationChannels.HostUpdatedForce, OnHostUpdatedForce);
	}

	/// <summary>
	/// This must be async void to fit the void callback that Sub takes. ConfigureAwait(false) lets
	/// the rest of the method resume on any thread.
	/// </summary>
	private async void OnHostAdded(int hostId)
	{
		await AsyncEventRaiser.SafeRaiseSequentiallyAsync(HostActionExecuted, new HostActionEventArgs(HostAction.Added, hostId))
			.ConfigureAwait(false);
	}

	private async void OnHostRemoved(int hostId)
	{
		await AsyncEventRaiser.SafeRaiseSequentiallyAsync(HostActionExecuted, new HostActionEventArgs(HostAction.Removed, hostId))
			.ConfigureAwait(false);
	}

	private async void OnHostUpdated(int hostId)
	{
		await AsyncEventRaiser.SafeRaiseSequentiallyAsync(HostActionExecuted, new HostActionEventArgs(HostAction.Updated, hostId))
			.ConfigureAwait(false);
	}

	/// <summary>
	/// Forced updates map to their own action, so handlers can treat them differently from ordinary
	/// updates.
	/// </summary>
	private async void OnHostUpdatedForce(int hostId)
	{
		await AsyncEventRaiser.SafeRaiseSequentiallyAsync(HostActionExecuted, new HostActionEventArgs(HostAction.UpdatedForce, hostId))
			.ConfigureAwait(false);
	}
}
