/*
 * Publishes host changes through Redis pub/sub so other processes can react to them. Each Notify
 * method sends only the host id, on a channel chosen by the kind of change, through the shared
 * repository.
 */
using Vallalin.Dal.Redis;
using Vallalin.Dal.Redis.Repositories;
using log4net;
using System.Diagnostics;

namespace Vallalin.SharedLogic.Services.HostNotification;


public class HostRedisNotificationService
{
	private readonly RedisPubSubRepository _redisPubSubRepository;

	private static readonly ILog _log = LogManager.GetLogger(typeof(HostRedisNotificationService));


	public HostRedisNotificationService(RedisPubSubRepository redisPubSubRepository)
	{
		_redisPubSubRepository = redisPubSubRepository;
	}

	public void NotifyHostAdded(int hostId)
	{
		_redisPubSubRepository.Pub(HostRedisNotificationChannels.HostAdded, hostId);
	}

	public void NotifyHostRemoved(int hostId)
	{
		_redisPubSubRepository.Pub(HostRedisNotificationChannels.HostRemoved, hostId);
	}

	public void NotifyHostUpdated(int hostId)
	{
		// Frame 1 is the immediate caller of this method, so the debug log records which method
		// asked for the update.
		string fromMethod = new StackFrame(1, true).GetMethod()!.Name;
		_log.Debug("NotifyHostUpdated from " + fromMethod);
		_redisPubSubRepository.Pub(HostRedisNotificationChannels.HostUpdated, hostId);
	}

	/// <summary>
	/// Uses its own channel, separate from NotifyHostUpdated, so subscribers can tell a forced
	/// update apart from a plain one.
	/// </summary>
	public void NotifyHostUpdatedForce(int hostId)
	{
		_redisPubSubRepository.Pub(HostRedisNotificationChannels.HostUpdatedForce, hostId);
	}
}
