/*
 * Handles JBOD hosts attached to a parent host: it lists free compatible ones and attached ones,
 * and it attaches or detaches them. Each public method loads hosts through HostService and checks
 * OBAC permissions by the user's id; it throws not-found, permission or bad-request exceptions
 * when these fail. Attach and detach change the JBOD host's ParentHostId and status record and
 * save it. They then record a host event on the parent through CreateJbodEvent and push cache
 * invalidation, a host-updated notice for the parent, and a subscription event that carries the
 * event's short message, full message and creation time.
 */
using Vallalin.Common.ApiModels;
using Vallalin.Common.ApiModels.User;
using Vallalin.Common.Enums;
using Vallalin.Common.Exceptions;
using Vallalin.Common.Obac;
using Vallalin.Common.Profile;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Extensions;
using Vallalin.Dal.Redis.Data;
using Vallalin.Dal.Repositories.DeviceProfile;
using Vallalin.Dal.Repositories.HostEvent;
using Vallalin.Dal.Redis.Repositories;
using Vallalin.Dal.TextTemplates.HostEvents;
using Vallalin.Inventory.Data.State;
using Vallalin.SharedLogic.Extensions;
using Vallalin.SharedLogic.Permissions;
using Vallalin.SharedLogic.Services.HostNotification;
using Vallalin.SharedLogic.Services.SubscriptionNotification;
using Selrelio.OBAC.Core.Config;

namespace Vallalin.SharedLogic.Services;

public class JbodService
{
    private readonly HostService _hostService;
    private readonly ProfileJsonDatabaseService _profileJsonDatabaseService;
    private readonly IDeviceProfileRepository _deviceProfileRepository;
    private readonly GroupService _groupService;
    private readonly HostEventRepository _hostEventRepository;
    private readonly CacheInvalidationInitiatorService _cacheInvalidationInitiatorService;
    private readonly HostRedisNotificationService _hostNotificationService;
    private readonly StateJsonRedisRepository _stateJsonRedisRepository;
    private readonly HostStatusRepository _hostStatusRepository;
    private readonly IObacConfiguration _obacConfiguration;
    private readonly HostEventMessageBuilder _hostEventMessageBuilder;
    private readonly SubscriptionRedisNotificationService _subscriptionRedisNotificationService;

    public JbodService(
        HostService hostService,
        ProfileJsonDatabaseService profileJsonDatabaseService,
        IDeviceProfileRepository deviceProfileRepository,
        GroupService groupService,
        HostEventRepository hostEventRepository,
        CacheInvalidationInitiatorService cacheInvalidationInitiatorService,
        HostRedisNotificationService hostNotificationService,
        StateJsonRedisRepository stateJsonRedisRepository,
        HostStatusRepository hostStatusRepository,
        IObacConfiguration obacConfiguration,
        HostEventMessageBuilder hostEventMessageBuilder,
        SubscriptionRedisNotificationService subscriptionRedisNotificationService)
    {
        _hostService = hostService;
        _profileJsonDatabaseService = profileJsonDatabaseService;
        _deviceProfileRepository = deviceProfileRepository;
        _groupService = groupService;
        _hostEventRepository = hostEventRepository;
        _cacheInvalidationInitiatorService = cacheInvalidationInitiatorService;
        _hostNotificationService = hostNotificationService;
        _stateJsonRedisRepository = stateJsonRedisRepository;
        _hostStatusRepository = hostStatusRepository;
        _obacConfiguration = obacConfiguration;
        _hostEventMessageBuilder = hostEventMessageBuilder;
        _subscriptionRedisNotificationService = subscriptionRedisNotificationService;
    }

    /// <summary>
    /// Compatibility comes from the host's profile: a missing profile throws, and a profile model
    /// without JBOD support gives an empty list.
    /// </summary>
    public async Task<IEnumerable<JbodModel>> GetFreeCompatibleJbods(int hostId, UserModel user)
    {
        var host = await _hostService.GetHostById(hostId);
        if (host != null)
        {
            var profile = await _profileJsonDatabaseService.TryFindProfile(host.Model.Id, host.ProfileId, true);
            if (profile == null)
            {
                throw new VallalinNotFoundException(
                    $"Profile for model {host.Model.Name} with ID={host.Model.Id} and profile ID={host.ProfileId} not found");
            }

            var jbods = profile.Model.HasJbods
                ? await _hostService.GetFreeJbods(profile.Model.CompatibleJbods)
                : new List<HostEntity>();

            var result = new List<JbodModel>();
            // Each candidate is kept only if the user has device-admin permission on that JBOD
            // itself; the others are left out without an error.
            foreach (var jbod in jbods)
            {
                if (await _obacConfiguration.HasPermissionOnHost(user.Id, jbod, _hostService,
                        ObacPermissions.PermissionDeviceAdmin))
                {
                    result.Add(await jbod.ToJbodModel(_groupService, _deviceProfileRepository, _hostService));
                }
            }

            return result;
        }

        throw new VallalinNotFoundException($"host with id={hostId} not found");
    }

    public async Task<IEnumerable<JbodModel>> GetAttachedJbods(int hostId, UserModel user)
    {
        // Not-found is raised before any permission check.
        var parentHost = await _hostService.GetHostById(hostId);
        if (parentHost != null)
        {
            // Either operator or admin permission on the parent is enough, and the attached JBODs
            // are listed without a permission check of their own.
            if (await _obacConfiguration.HasPermissionOnHost(user.Id, parentHost, _hostService,
                    ObacPermissions.PermissionDeviceOperator) ||
                await _obacConfiguration.HasPermissionOnHost(user.Id, parentHost, _hostService,
                    ObacPermissions.PermissionDeviceAdmin))
            {
                var jbods = await _hostService.GetAttachedJbods(hostId);

                var result = new List<JbodModel>();
                foreach (var jbod in jbods)
                {
                    result.Add(await jbod.ToJbodModel(_groupService, _deviceProfileRepository, _hostService));
                }

                return result;
            }
            else
            {
                throw new VallalinPermissionException("Permission denied on host");
            }
        }

        throw new VallalinNotFoundException($"host with id {hostId} not found");
    }

    public async Task AttachJbod(int jbodHostId, int parentHostId, UserModel user)
    {
        // The JBOD host is checked first, so when both ids are unknown the error names the JBOD
        // id.
        var jbodHost = await _hostService.GetHostById(jbodHostId);
        if (jbodHost != null)
        {
            var parentHost = await _hostService.GetHostById(parentHostId);
            if (parentHost != null)
            {
                // Admin permission is needed on both the parent and the JBOD.
                if (await _obacConfiguration.HasPermissionOnHost(user.Id, parentHost, _hostService,
                        ObacPermissions.PermissionDeviceAdmin) &&
                    await _obacConfiguration.HasPermissionOnHost(user.Id, jbodHost, _hostService,
                        ObacPermissions.PermissionDeviceAdmin))
                {
                    jbodHost.ParentHostId = parentHost.Id;

                    // A JBOD attached to a parent in SERVICE mode takes that mode and gets an Ok
                    // status record with an empty message; for other parents its mode and status
                    // stay as they were.
                    if (parentHost.DeviceMode == "SERVICE")
                    {
                        jbodHost.DeviceMode = "SERVICE";
                        await _hostStatusRepository.Save(
                            new HostStatusData(jbodHost.Id, HostStatus.Ok, string.Empty));
                    }

                    // Saved before the event and the notifications are produced.
                    await _hostService.Save(jbodHost);

                    // A null name or serial number is replaced by a fixed placeholder text in the
                    // full message.
                    var hostEvent = await CreateJbodEvent(parentHost,
                        _hostEventMessageBuilder.BuildAttachJbodShortMessage(),
                        _hostEventMessageBuilder.BuildAttachJbodFullMessage(jbodHost.Model.Name, jbodHost.Name ?? "не задано", jbodHost.SerialNumber ?? "не задан", jbodHost.TrayRef)
                        );

                    // The notifications follow the event, because the subscription event reuses
                    // its Sensor, Message and CreateDate; all of them target the parent host id.
                    _cacheInvalidationInitiatorService.NotifyHostMaintenance();
                    _hostNotificationService.NotifyHostUpdated(parentHost.Id);

                    _subscriptionRedisNotificationService.Notify(
                        new SubscriptionEventArgs(parentHost.Id, SubscriptionEvents.JbodAttached, hostEvent.Sensor,
                            hostEvent.Message, hostEvent.CreateDate));
                }
                else
                {
                    throw new VallalinPermissionException("Permission denied on host");
                }
            }
            else
            {
                throw new VallalinNotFoundException($"host with id={parentHostId} not found");
            }
        }
        else
        {
            throw new VallalinNotFoundException($"host with id={jbodHostId} not found");
        }
    }

    public async Task DetachJbod(int jbodHostId, UserModel user)
    {
        var jbodHost = await _hostService.GetHostById(jbodHostId);
        if (jbodHost != null)
        {
            // Detaching a JBOD that has no parent is a bad request, not a no-op.
            if (jbodHost.ParentHostId != null)
            {
                // If the stored parent id points at no host, the not-found error names that stored
                // id.
                var parentHost = await _hostService.GetHostById(jbodHost.ParentHostId.Value);
                if (parentHost != null)
                {
                    // Unlike attach, only admin permission on the parent is checked.
                    if (await _obacConfiguration.HasPermissionOnHost(user.Id, parentHost, _hostService,
                            ObacPermissions.PermissionDeviceAdmin))
                    {
                        jbodHost.ParentHostId = null;

                        // The status record is removed whatever the parent's mode was.
                        await _hostStatusRepository.Remove(jbodHost.Id);

                        await _hostService.Save(jbodHost);

                        var hostEvent = await CreateJbodEvent(parentHost,
                            _hostEventMessageBuilder.BuildDetachJbodShortMessage(),
                            _hostEventMessageBuilder.BuildDetachJbodFullMessage(jbodHost.Model.Name, jbodHost.Name ?? "не задано", jbodHost.SerialNumber ?? "не задан", jbodHost.TrayRef)
                            );

                        // The JBOD's part of the parent's state JSON in Redis is also removed,
                        // after the event is recorded.
                        await _stateJsonRedisRepository.RemoveChildStateJsonFromParentHostStateJson(parentHost,
                            jbodHost);

                        _cacheInvalidationInitiatorService.NotifyHostMaintenance();
                        _hostNotificationService.NotifyHostUpdated(parentHost.Id);

                        _subscriptionRedisNotificationService.Notify(
                            new SubscriptionEventArgs(parentHost.Id, SubscriptionEvents.JbodDetached, hostEvent.Sensor,
                                hostEvent.Message, hostEvent.CreateDate));
                    }
                    else
                    {
                        throw new VallalinPermissionException("Permission denied on host");
                    }
                }
                else
                {
                    throw new VallalinNotFoundException($"parent host with id={jbodHost.ParentHostId} not found");
                }
            }
            else
            {
                throw new VallalinBadRequestException($"no parent host for jbod with id {jbodHostId}");
            }
        }
        else
        {
            throw new VallalinNotFoundException($"jbod with id={jbodHostId} not found");
        }
    }

    /// <summary>
    /// Records an event on the parent host and returns it, so that callers can pass its fields to
    /// the subscription notice.
    /// </summary>
    private async Task<HostEventEntity> CreateJbodEvent(HostEntity parentHost, string shortMessage, string message)
    {
        // The event's host status is the parent's collector status parsed by name, ignoring case;
        // a status string that matches no HostStatus member makes Enum.Parse throw.
        var status = await _hostService.GetCollectorStatus(parentHost).ConfigureAwait(false);
        // CreateDate is UTC, while HostDate converts the local DateTime.Now to the device's time;
        // Sensor holds the short message and Message holds the full one.
        var hostEvent = new HostEventEntity
        {
            Host = parentHost,
            CreateDate = DateTime.UtcNow,
            HostDate = parentHost.GetDeviceTime(DateTime.Now),
            HostStatus = (int)Enum.Parse<HostStatus>(status.Status, true),
            Sensor = shortMessage,
            Message = message
        };
        // Persisted before it is returned, so the entity that callers use for notifications is the
        // saved one.
        await _hostEventRepository.Create(hostEvent);

        return hostEvent;
    }
}
