/*
 * Manages device (host) records for the rest of the application: creating, updating, moving,
 * deleting and listing hosts, and keeping their racks, catalogs, attributes, sensor ranges and
 * events in step. Writes copy the incoming model onto the entity in UpdateHostsEntity, check rack
 * placement in GetValidatedTargetRackForHost, save through the host repository, then adjust
 * dependent data. They end by signalling cache invalidation and posting host notifications so
 * other processes reload the host. Entering monitoring mode passes a license count check
 * serialized by a one-slot semaphore. Read paths merge database entities with polling status and
 * state JSON kept in Redis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Vallalin.Common.ApiModels;
using Vallalin.Common.ApiModels.Host;
using Vallalin.Common.ApiModels.Licensing;
using Vallalin.Common.ApiModels.User;
using Vallalin.Common.Cryptography;
using Vallalin.Common.Enums;
using Vallalin.Common.Exceptions;
using Vallalin.Common.Licensing;
using Vallalin.Common.Logging;
using Vallalin.Common.Logging.Loggers;
using Vallalin.Common.Ntp;
using Vallalin.Common.Obac;
using Vallalin.Common.Profile;
using Vallalin.Common.Snmp;
using Vallalin.Common.Types;
using Vallalin.Common.Utils;
using Vallalin.Dal.Backup.Entities;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Extensions;
using Vallalin.Dal.Redis.Data;
using Vallalin.Dal.Redis.Repositories;
using Vallalin.Dal.Repositories.Catalog;
using Vallalin.Dal.Repositories.Group;
using Vallalin.Dal.Repositories.Host;
using Vallalin.Dal.Repositories.HostAttribute;
using Vallalin.Dal.Repositories.HostConfiguration;
using Vallalin.Dal.Repositories.HostData;
using Vallalin.Dal.Repositories.Variable;
using Vallalin.Dal.Repositories.HostEvent;
using Vallalin.Dal.Repositories.IntegrationAccount;
using Vallalin.Dal.Repositories.Schedule;
using Vallalin.Dal.Synchronization.Host;
using Vallalin.Dal.TextTemplates.HostEvents;
using Vallalin.Inventory.Extensions;
using Vallalin.SharedLogic.Dumpers;
using Vallalin.SharedLogic.Extensions;
using Vallalin.SharedLogic.Licensing;
using Vallalin.SharedLogic.Permissions;
using Vallalin.SharedLogic.Services.HostNotification;
using static Vallalin.SharedLogic.Telemetry.Tracing;
using Vallalin.SharedLogic.Types;
using log4net;
using Newtonsoft.Json.Linq;
using Selrelio.OBAC.Core.Config;
using Telemetry.Api;
using ActivityKind = System.Diagnostics.ActivityKind;
using StateJsonUpdater = Vallalin.SharedLogic.Types.StateJsonUpdater;

namespace Vallalin.SharedLogic.Services
{
    /// <summary>
    /// Apart from the license semaphore, every field holds an injected collaborator, so an instance
    /// carries no per-call state between method calls.
    /// </summary>
    public class HostService
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(HostService));

        private readonly IHostRepository _hostRepository;
        private readonly HostStatusRepository _hostStatusRepository;
        /// <summary>
        /// Holds per-host state JSON. GetActualizedStateInfo and AddRedisDataImpl read it, and
        /// SetDeviceMode rewrites it through StateJsonUpdater.
        /// </summary>
        private readonly StateJsonRedisRepository _stateJsonRedisRepository;
        private readonly DeviceModelService _deviceModelService;
        private readonly CacheInvalidationInitiatorService _cacheInvalidationInitiatorService;
        private readonly GroupRepository _groupRepository;
        private readonly IntegrationAccountRepository _integrationAccountRepository;
        private readonly ICatalogRepository _catalogRepository;
        private readonly IEncryptor _encryptor;
        private readonly IObacConfiguration _obacConfiguration;
        /// <summary>
        /// Every write path ends with one of its NotifyHost* calls. The Force variants are used
        /// only when UpdateHostsEntity or the caller asked for a forced collection.
        /// </summary>
        private readonly HostRedisNotificationService _hostRedisNotificationService;
        private readonly LicenseService _licenseService;
        private readonly HostEventMessageBuilder _hostEventMessageBuilder;
        private readonly SensorRangeService _sensorRangeService;
        private readonly HostEventRepository _hostEventRepository;
        private readonly IHostConfigurationRepository _hostConfigurationRepository;
        private readonly IHostAttributeRepository _hostAttributeRepository;
        /// <summary>
        /// Used only by Delete, which keys the critical section on the host id as a string.
        /// </summary>
        private readonly IHostDistributedSynchronizer _hostDistributedSynchronizer;
        private readonly IVallalinLogger _vallalinLogger;
        private readonly ScheduleRepository _scheduleRepository;
        private readonly HostDataRepository _hostDataRepository;
        private readonly VariableRepository _variableRepository;
        /// <summary>
        /// An agent host whose last upload is older than this counts as not connected.
        /// </summary>
        private static readonly int AgentNotConnectedTimeoutInSeconds = int.Parse(System.Configuration.ConfigurationManager.AppSettings["AgentNotConnectedTimeoutInSeconds"] ?? "300");
        /// <summary>
        /// Single slot: CanSetDeviceMode reads licenses and the monitored-host count one call at a
        /// time within this instance. Being an in-process SemaphoreSlim, it does not coordinate
        /// separate processes.
        /// </summary>
        private readonly SemaphoreSlim _licenseSemaphoreSlim = new(1, 1);

        /// <summary>
        /// Each dependency is stored as given. None is checked for null, so a missing one shows up
        /// only when a method first uses it.
        /// </summary>
        public HostService(
            IHostRepository hostRepository,
            HostStatusRepository hostStatusRepository,
            StateJsonRedisRepository stateJsonRedisRepository,
            DeviceModelService deviceModelService,
            CacheInvalidationInitiatorService cacheInvalidationInitiatorService,
            GroupRepository groupRepository,
            IntegrationAccountRepository integrationAccountRepository,
            ICatalogRepository catalogRepository,
            IEncryptor encryptor,
            IObacConfiguration obacConfiguration,
            HostRedisNotificationService hostRedisNotificationService,
            LicenseService licenseService,
            HostEventMessageBuilder hostEventMessageBuilder,
            SensorRangeService sensorRangeService,
            HostEventRepository hostEventRepository,
            IHostConfigurationRepository hostConfigurationRepository,
            IHostAttributeRepository hostAttributeRepository,
            IHostDistributedSynchronizer hostDistributedSynchronizer,
            IVallalinLogger vallalinLogger,
            ScheduleRepository scheduleRepository,
            HostDataRepository hostDataRepository,
            VariableRepository variableRepository)
        {
            _hostRepository = hostRepository;
            _hostStatusRepository = hostStatusRepository;
            _stateJsonRedisRepository = stateJsonRedisRepository;
            _deviceModelService = deviceModelService;
            _cacheInvalidationInitiatorService = cacheInvalidationInitiatorService;
            _groupRepository = groupRepository;
            _integrationAccountRepository = integrationAccountRepository;
            _catalogRepository = catalogRepository;
            _encryptor = encryptor;
            _obacConfiguration = obacConfiguration;
            _hostRedisNotificationService = hostRedisNotificationService;
            _licenseService = licenseService;
            _hostEventMessageBuilder = hostEventMessageBuilder;
            _sensorRangeService = sensorRangeService;
            _hostEventRepository = hostEventRepository;
            _hostConfigurationRepository = hostConfigurationRepository;
            _hostAttributeRepository = hostAttributeRepository;
            _hostDistributedSynchronizer = hostDistributedSynchronizer;
            _vallalinLogger = vallalinLogger;
            _scheduleRepository = scheduleRepository;
            _hostDataRepository = hostDataRepository;
            _variableRepository = variableRepository;
        }

        /// <summary>
        /// The oldest ten agent uploads not processed yet, each with its host.
        /// </summary>
        public Task<IList<HostDataEntity>> GetLast10UnprocessedData() => _hostDataRepository.GetLast10Unprocessed();

        /// <summary>
        /// The flag and UTC timestamp are set on the caller's object before the save, so that
        /// object already shows them while the save is still running.
        /// </summary>
        public Task MarkDataAsProcessed(HostDataEntity data)
        {
            data.IsProcessed = true;
            data.ProcessedDate = DateTime.UtcNow;
            return _hostDataRepository.Save(data);
        }

        /// <summary>
        /// Agent state of every host that has uploaded (LastMetrics set): not connected once the last
        /// upload is older than AgentNotConnectedTimeoutInSeconds, connected with error while the last
        /// upload ended in DeviceError, else connected. Only hosts whose state changes are saved.
        /// </summary>
        public async Task CheckAgentStatus()
        {
            // Computed once before the loop so every host is measured against the same instant.
            // With the default of 300, a host whose last upload was 301 seconds ago falls before
            // the cutoff.
            var notConnectedBefore = DateTime.UtcNow.AddSeconds(-AgentNotConnectedTimeoutInSeconds);
            foreach (var host in (await _hostRepository.GetAll().ConfigureAwait(false)).Where(x => x.LastMetrics.HasValue))
            {
                // Staleness is tested first, so a host that stopped uploading while in DeviceError
                // is reported NOT_CONNECTED, not CONNECTED_WITH_ERROR.
                var agentState = host.LastMetrics < notConnectedBefore ? AgentStatus.NOT_CONNECTED
                    : host.GetState() == HostStatus.DeviceError ? AgentStatus.CONNECTED_WITH_ERROR : AgentStatus.CONNECTED;
                // A null AgentState is written even when GetAgentState already equals the computed
                // value, so the stored column ends up filled.
                if (host.GetAgentState() != agentState || host.AgentState == null)
                {
                    // The "G" format stores the enum member name, for example
                    // "CONNECTED_WITH_ERROR".
                    host.AgentState = agentState.ToString("G");
                    await _hostRepository.Save(host).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// The agent host's state: with fromCache the one the Processor last stored in Redis, when
        /// there is one; else built from the host and its configuration rows (StateInfo.FromModel).
        /// </summary>
        public async Task<QuasaVo.Processor.State.StateInfo> GetActualizedStateInfo(int hostId, bool fromCache)
        {
            // With fromCache false, Redis is not read at all. A cache miss falls through to the
            // database path below, exactly as if no cache had been asked for.
            var stateJson = fromCache ? await _stateJsonRedisRepository.GetStateJson(hostId).ConfigureAwait(false) : null;
            if (stateJson != null)
            {
                return QuasaVo.Processor.State.StateInfo.FromJson(stateJson);
            }

            // A host id that is not found yields null here, and that null is passed on to
            // FromModel unchanged.
            var host = await _hostRepository.FindOne(hostId).ConfigureAwait(false);
            // Rows without an ArmParameter are dropped because the next statement dereferences
            // ArmParameter.VariableId.
            var configurations = (await _hostConfigurationRepository.FindByHostId(hostId, true).ConfigureAwait(false))
                .Where(x => x.ArmParameter != null).ToList();
            // ToHashSet collapses repeated variable ids, so each variable is requested once
            // however many configuration rows share it.
            var variables = await _variableRepository.Get(configurations.Select(x => x.ArmParameter.VariableId).ToHashSet()).ConfigureAwait(false);
            return QuasaVo.Processor.State.StateInfo.FromModel(variables, configurations, host);
        }

        public Task<HostEntity> GetHostById(int hostId)
        {
            return _hostRepository.FindOne(hostId);
        }

        /// <summary>
        /// A null host makes this a no-op. The startMillis overload is chosen only when a start
        /// time is supplied; otherwise the shorter constructor is used.
        /// </summary>
        public Task SetHostPollingStatus(HostEntity host, HostStatus status, string reason = null, long? startMillis = null)
        {
            if (host != null)
            {
                if (startMillis.HasValue)
                    return _hostStatusRepository.Save(new HostStatusData(host.Id, status, reason, startMillis));
                return _hostStatusRepository.Save(new HostStatusData(host.Id, status, reason));
            }

            return Task.CompletedTask;
        }

        public Task Save(HostEntity host)
        {
            return _hostRepository.Save(host);
        }

        public Task<IList<HostEntity>> GetHosts(ISet<int> hostsIds)
        {
            return _hostRepository.Find(hostsIds);
        }

        public Task<IList<HostEntity>> GetAll()
        {
            return _hostRepository.GetAll();
        }

        public Task<IList<HostEntity>> GetAllRequireLicense()
        {
            return _hostRepository.GetAllRequireLicenseAsync();
        }

        public Task<IList<HostEntity>> GetAllByIntegrationAccountId(int integrationId)
        {
            return _hostRepository.GetAllByIntegrationAccountId(integrationId);
        }

        /// <summary>
        /// These lookups return lists because a serial number, MAC or IP value may match more than
        /// one stored host.
        /// </summary>
        public Task<IList<HostEntity>> GetBySerialNum(string serNum)
        {
            return _hostRepository.GetBySerialNum(serNum);
        }

        public Task<IList<HostEntity>> GetByMac(string mac)
        {
            return _hostRepository.GetByMac(mac);
        }

        public Task<IList<HostEntity>> GetByMac2(string mac2)
        {
            return _hostRepository.GetByMac2(mac2);
        }

        public Task<IList<HostEntity>> GetByIp(string ip)
        {
            return _hostRepository.GetByIp(ip);
        }

        /// <summary>
        /// Order matters: the entity is filled and validated first, then saved so it has an Id, and
        /// only after that are attributes, events, rack membership and sensor ranges created, since
        /// they all refer to entity.Id.
        /// </summary>
        public async Task<HostEntity> AddHost(
            AddHostModel model,
            UserModel user,
            bool isImport,
            bool isRestore,
            bool notifyHostAdded,
            List<Tuple<HostAttributeInfo, object>> attributes = null)
        {
            using var activity = Activity.Source.StartActivity(this, nameof(AddHost), ActivityKind.Internal);
            // Set on the caller's model before UpdateHostsEntity copies it, so a newly added host
            // starts with error compensation on whatever the caller sent.
            model.ErrorCompensation = true;
            var entity = new HostEntity();
            // With isNew true, the returned force flag is always false and is ignored. This call
            // throws on a missing catalog, an unknown model, a missing IP or a missing permission.
            await UpdateHostsEntity(entity, model, true, user, isImport, isRestore);

            // A child added under a parent that is in SERVICE mode starts in SERVICE as well. A
            // parent id that finds no host counts as not in service mode.
            var isParentInServiceMode = false;
            if (entity.ParentHostId != null)
            {
                var parentHost = await _hostRepository.FindOne(entity.ParentHostId.Value);
                isParentInServiceMode = parentHost?.DeviceMode == "SERVICE";
            }

            // The mode depends only on the license count. For example, with valid licenses for 10
            // and 5 devices (max 15) and 15 hosts already monitored, 16 > 15 puts the new host in
            // SERVICE. RequireLicense below only decides whether a limitation event is written.
            var canSetDeviceModeDto = await CanSetDeviceMode("MONITORING");
            entity.DeviceMode = !isParentInServiceMode && canSetDeviceModeDto.CanSetDeviceMode
                ? "MONITORING"
                : "SERVICE";
            // The caller's user becomes owner when the model names none.
            entity.OwnerId = model.OwnerId ?? user.Id;

            // Runs before the save: it throws if the rack group is missing, incompatible with the
            // host type, or if positions would collide. It also adds the host to the group's Hosts
            // collection in memory.
            await GetValidatedTargetRackForHost(entity);

            await _hostRepository.Save(entity);
            await CreteHostAttributes(model.Attributes, entity, attributes);

            // The event text carries the license maximum and the current active count taken from
            // the check above.
            if (entity.Model.RequireLicense && !canSetDeviceModeDto.CanSetDeviceMode)
            {
                await CreateHostEvent(entity, _hostEventMessageBuilder.BuildLicenseLimitationShortMessage(),
                    _hostEventMessageBuilder.BuildLicenseLimitationFullMessage(
                        canSetDeviceModeDto.MaxDeviceCount.ToString(),
                        canSetDeviceModeDto.ActiveDeviceCount.ToString()));
            }

            if (entity.Model.HostType.Name == HostTypeNames.Software)
            {
                await CreateHostEvent(entity,
                    _hostEventMessageBuilder.BuildSoftwareAddedShortMessage(),
                    _hostEventMessageBuilder.BuildSoftwareAddedFullMessage(entity.Model.Name, entity.IpAddress));
            }

            // model.RackId may have been filled by UpdateHostsEntity from the parent's rack for a
            // new module. newHost true skips the search for an old rack to leave.
            if (model.RackId.HasValue)
            {
                await SetHostRack(entity, true);
            }

            // Ensures the host has sensor ranges before any notification goes out.
            await _sensorRangeService.GetOrCreate(entity.Id).ConfigureAwait(false);
            _cacheInvalidationInitiatorService.NotifyHostMaintenance();
            _cacheInvalidationInitiatorService.NotifyHostConfigurationChanged();
            // Callers that do their own follow-up can suppress the host-added notification. The
            // cache invalidation signals above are sent either way.
            if (notifyHostAdded)
            {
                _hostRedisNotificationService.NotifyHostAdded(entity.Id);
            }

            return entity;
        }

        public async Task<HostEntity> UpdateHost(int id, AddHostModel hostModel, UserModel user,
            bool isImport, bool isRestore,
            List<Tuple<HostAttributeInfo, object>> attributesWithCollectedValues = null)
        {
            using var activity = Activity.Source.StartActivity(this, nameof(UpdateHost), ActivityKind.Internal);
            // A missing host raises InvalidOperationException here, not the not-found exception
            // used by MoveToAnotherRack.
            var entity = await _hostRepository.FindOne(id);
            if (entity == null)
            {
                throw new InvalidOperationException($"!!! updateHost error: host not found by id={id})");
            }

            // A null OwnerId in the model keeps the current owner, unlike AddHost, which falls
            // back to the calling user.
            entity.OwnerId = hostModel.OwnerId ?? entity.OwnerId;

            // Both flags must be captured before UpdateHostsEntity, because that call overwrites
            // ProfileId and RackId on the entity.
            var profileChanged = entity.ProfileId != hostModel.ProfileId;
            var rackChanged = entity.RackId != hostModel.RackId;
            // force is true only when an existing host's protocol, IP, login, password, SNMP
            // settings, controller addresses, profile or integration account differ from what was
            // stored.
            var force = await UpdateHostsEntity(entity, hostModel, false, user, isImport, isRestore);
            entity.Id = id;
            await GetValidatedTargetRackForHost(entity);
            await _hostRepository.Save(entity);
            // On a rack change, chassis modules first receive the new RackId, then SetHostRack
            // moves the host and its modules between rack groups.
            if (rackChanged)
            {
                await UpdateRackIdForModules(entity).ConfigureAwait(false);
                await SetHostRack(entity, false);
            }

            // UpdateHostsEntity has already deleted the old sensor ranges. Here new ones are
            // created, and the host's configuration rows and profile attributes are cleared for
            // the new profile.
            if (profileChanged)
            {
                await _sensorRangeService.GetOrCreate(entity.Id).ConfigureAwait(false);
                await _hostConfigurationRepository.DeleteByHostId(entity.Id).ConfigureAwait(false);
                await _hostAttributeRepository.ReplaceProfileAttributesForHosts(
                    new HashSet<int> { entity.Id }, new List<HostAttributeEntity>());
            }

            // Runs after the profile branch, so any attributes supplied with this update are
            // written after the clear rather than wiped by it.
            await UpdateHostAttributes(hostModel.Attributes, entity, attributesWithCollectedValues)
                .ConfigureAwait(false);

            _cacheInvalidationInitiatorService.NotifyHostMaintenance();
            _cacheInvalidationInitiatorService.NotifyHostConfigurationChanged();
            // A forced notification asks collectors to restart collection with cancellation.
            // Otherwise a plain update notice is sent.
            if (force)
            {
                _log.Info($"Force collect (with cancellation) for host id={entity.Id}");
                _hostRedisNotificationService.NotifyHostUpdatedForce(id);
            }
            else
            {
                _hostRedisNotificationService.NotifyHostUpdated(id);
            }

            return entity;
        }

        /// <summary>
        /// Mirrors UpdateHost's profile branch without touching any other field. Sensor ranges are
        /// deleted first so GetOrCreate starts from an empty set for the new profile.
        /// </summary>
        public async Task ChangeHostProfile(HostEntity host, int profileId)
        {
            host.ProfileId = profileId;
            await _hostRepository.Save(host).ConfigureAwait(false);
            await _sensorRangeService.DeleteAllByHostId(host.Id).ConfigureAwait(false);

            await _sensorRangeService.GetOrCreate(host.Id).ConfigureAwait(false);
            await _hostConfigurationRepository.DeleteByHostId(host.Id).ConfigureAwait(false);
            await _hostAttributeRepository.ReplaceProfileAttributesForHosts(
                new HashSet<int> { host.Id }, new List<HostAttributeEntity>());

            _cacheInvalidationInitiatorService.NotifyHostMaintenance();
            _cacheInvalidationInitiatorService.NotifyHostConfigurationChanged();
            _hostRedisNotificationService.NotifyHostUpdated(host.Id);
        }

        /// <summary>
        /// Builds GUI models in three passes: convert and filter entities, add Redis data for
        /// permitted hosts, then strip credentials when they are not wanted. Redis reads run one
        /// host at a time.
        /// </summary>
        public async Task<IEnumerable<HostGuiModel>> GetProcessedHostList(
            HashSet<int> hosts,
            bool includePasswords,
            UserModel user,
            bool includeFullPath,
            bool includeCatalogName,
            bool includeIsLicensed,
            bool includePermissionLessHosts,
            bool isExport)
        {
            using var activity = Activity.Source.StartActivity(this, nameof(GetProcessedHostList), ActivityKind.Internal);

            // One license support level is read up front and shared by every host's conversion.
            var entities = await _hostRepository.FindOrAll(hosts);
            var supportLevel = await _licenseService.GetSupportLevelAsync();

            var guiModels = new List<HostGuiModel>();
            foreach (var entity in entities)
            {
                // Software hosts appear only in exports.
                if (!isExport && entity.Model.HostType.Name == HostTypeNames.Software)
                {
                    continue;
                }

                // ToGuiModel fills Permission for this user. The default value means the user has
                // no permission on the host.
                var hostGuiModel = await entity.ToGuiModel(this, user, _obacConfiguration,
                    supportLevel: supportLevel);
                // With includePermissionLessHosts true, every host is kept but full path, catalog
                // name and license flag are never filled. With it false, only permitted hosts are
                // kept, and they get whichever extras were requested.
                if (includePermissionLessHosts || hostGuiModel.Permission != default)
                {
                    if (!includePermissionLessHosts)
                    {
                        if (includeFullPath)
                        {
                            hostGuiModel.FullPath = entity.GetFullPath();
                        }

                        if (includeCatalogName)
                        {
                            hostGuiModel.CatalogName = entity.Catalog.Name;
                        }

                        if (includeIsLicensed)
                        {
                            hostGuiModel.IsLicensed = entity.IsLicensed;
                        }
                    }

                    guiModels.Add(hostGuiModel);
                }
            }

            var result = new List<HostGuiModel>();
            foreach (var guiModel in guiModels)
            {
                // Hosts without permission skip the Redis lookup, so they get no collector status
                // or firmware fields.
                if (guiModel.Permission != default)
                {
                    result.Add(await AddRedisData(guiModel));
                }
                else
                {
                    result.Add(guiModel);
                }
            }

            // Without includePasswords, login, password, SNMP settings, device mode, system id and
            // WWN are all cleared, not just the password.
            foreach (var model in result)
            {
                if (!includePasswords)
                {
                    model.ManagementPassword = null;
                    model.SnmpCommunity = null;
                    model.SnmpVersion = null;
                    model.ManagementLogin = null;
                    model.DeviceMode = null;
                    model.SystemId = null;
                    model.Wwn = null;
                }
            }

            return result;
        }

        /// <summary>
        /// Fills the given model in place and returns that same instance.
        /// </summary>
        public async Task<HostGuiModel> AddRedisData(HostGuiModel entity)
        {
            await AddRedisDataImpl(entity);
            return entity;
        }

        public Task SaveAsync(IList<HostEntity> hosts)
        {
            return _hostRepository.SaveAsync(hosts);
        }

        /// <summary>
        /// Soft delete: schedules must not reference the host, then the host is marked deleted. A
        /// deleted software host leaves an event on its parent. A deleted module also marks its
        /// parent deleted when GetAttachedModules finds no modules left.
        /// </summary>
        public async Task<HostEntity> MarkAsDeleted(int hostId)
        {
            var schedules = await _scheduleRepository.GetByHostId(hostId);
            // Checked before anything is changed, so a refused delete leaves the host and its
            // relatives untouched.
            if (schedules.Count > 0)
            {
                throw new VallalinBadRequestException(
                    $"Host with id {hostId} can not be deleted due to in-use in schedules");
            }

            var deleted = await _hostRepository.MarkAsDeleted(hostId).ConfigureAwait(false);
            int? deletedParentHostId = null;
            if (deleted.ParentHostId != null)
            {
                if (deleted.Model.HostType.Name == HostTypeNames.Software)
                {
                    var parentHost = await _hostRepository.FindOne(deleted.ParentHostId.Value).ConfigureAwait(false);
                    if (parentHost != null)
                    {
                        await CreateHostEvent(parentHost,
                            _hostEventMessageBuilder.BuildSoftwareDeletedShortMessage(),
                            _hostEventMessageBuilder.BuildSoftwareDeletedFullMessage(deleted.Model.Name,
                                deleted.IpAddress)).ConfigureAwait(false);
                    }
                }

                if (deleted.Model.FormFactor == FormFactor.Module)
                {
                    // For example, removing the only module of a chassis leaves the list empty, so
                    // the chassis is marked deleted too and gets its own removal notification
                    // below.
                    var modules = await GetAttachedModules(deleted.ParentHostId.Value).ConfigureAwait(false);
                    if (!modules.Any())
                    {
                        await _hostRepository.MarkAsDeleted(deleted.ParentHostId.Value).ConfigureAwait(false);
                        deletedParentHostId = deleted.ParentHostId.Value;
                    }
                }
            }

            _cacheInvalidationInitiatorService.NotifyHostMaintenance();
            _cacheInvalidationInitiatorService.NotifyHostConfigurationChanged();
            _hostRedisNotificationService.NotifyHostRemoved(hostId);
            if (deletedParentHostId.HasValue)
            {
                _hostRedisNotificationService.NotifyHostRemoved(deletedParentHostId.Value);
            }
            return deleted;
        }

        /// <summary>
        /// Hosts are removed one after another through Delete. An exception stops the loop, and
        /// hosts removed before it stay removed. The returned list is the one fetched before any
        /// deletion.
        /// </summary>
        public async Task<IList<HostEntity>> RemoveDeleted()
        {
            var forDeletion = await _hostRepository.GetDeleted();
            foreach (var host in forDeletion)
            {
                await Delete(host.Id);
            }

            return forDeletion;
        }

        /// <summary>
        /// The repository delete runs inside the synchronizer under the host id key. The second
        /// delegate throws a bad-request exception, and when it runs is decided by the
        /// synchronizer.
        /// </summary>
        internal async Task<HostEntity> Delete(int hostId)
        {
            return await _hostDistributedSynchronizer.Execute(
                hostId.ToString(),
                async () =>
                {
                    var deleted = await _hostRepository.Delete(hostId).ConfigureAwait(false);
                    return deleted;
                },
                () =>
                    throw new VallalinBadRequestException(
                        $"Устройство с ID {hostId} невозможно удалить: участвует в задачах по расписанию."))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Sets the mode on the host, its children and the software attached to each child, then
        /// saves them all and refreshes Redis state. Only the exact string
        /// "MONITORING" goes through the license check. Any other value passes.
        /// </summary>
        public async Task SetDeviceMode(HostEntity host, string mode, bool force = false,
            string stateDescription = null)
        {
            // On refusal nothing is changed and a bad-request exception is thrown.
            var canSetDeviceMode = await CanSetDeviceMode(mode);
            if (canSetDeviceMode.CanSetDeviceMode)
            {
                // потомки наследуют режим от родителя
                var isActive = string.Compare(mode, "SERVICE", StringComparison.InvariantCultureIgnoreCase) != 0;
                SetDeviceModeImpl(host, mode, isActive, stateDescription);

                // Only direct children are visited, and software is collected from each child. The
                // children's own descendants are not reached by this loop.
                var children = await GetChildrenAsync(host.Id);
                var attachedSoftware = new List<HostEntity>();
                foreach (var child in children)
                {
                    var softwareList = await GetAttachedSoftware(child.Id);
                    foreach (var software in softwareList)
                    {
                        SetDeviceModeImpl(software, mode, isActive, stateDescription);
                        attachedSoftware.Add(software);
                    }

                    SetDeviceModeImpl(child, mode, isActive, stateDescription);
                }

                // The list holds the children, their attached software and the host itself.
                var hosts = new List<HostEntity>(children) { host };
                hosts.AddRange(attachedSoftware);
                // All changed entities go to the repository in one SaveAsync call.
                await _hostRepository.SaveAsync(hosts);
                // State JSON is updated only for the host passed in, not for its children or their
                // software.
                await StateJsonUpdater.UpdateStateJson(_stateJsonRedisRepository, _hostStatusRepository, host, mode);
                _cacheInvalidationInitiatorService.NotifyHostMaintenance();
                _cacheInvalidationInitiatorService.NotifyHostConfigurationChanged();
                if (force)
                {
                    _log.Info($"Force collect (with cancellation) for host id={host.Id}, changed device_mmode to {mode}");
                    _hostRedisNotificationService.NotifyHostUpdatedForce(host.Id);
                }
                else
                {
                    _hostRedisNotificationService.NotifyHostUpdated(host.Id);
                }
            }
            else throw new VallalinBadRequestException(
                "Невозможно перевести устройство в режим мониторинга: превышен лимит по лицензии.");
        }

        public Task<IList<HostEntity>> GetFreeJbods(ISet<string> jbodModels)
        {
            return _hostRepository.GetFreeJbods(jbodModels);
        }

        /// <summary>
        /// The three Attached* helpers each fetch all children again and filter them in memory: by
        /// JBOD host type, by software host type, or by module form factor.
        /// </summary>
        public async Task<IList<HostEntity>> GetAttachedJbods(int hostId)
        {
            var result = await _hostRepository.GetChildrenAsync(hostId);
            return result.Where(x => x.Model.HostType.Name == HostTypeNames.JBOD).ToList();
        }

        public Task<IList<HostEntity>> GetChildrenAsync(int hostId)
        {
            return _hostRepository.GetChildrenAsync(hostId);
        }

        public async Task<IList<HostEntity>> GetAttachedSoftware(int hostId)
        {
            var result = await _hostRepository.GetChildrenAsync(hostId);
            return result.Where(x => x.Model.HostType.Name == HostTypeNames.Software).ToList();
        }

        public Task<HostStatusDataDTO> GetCollectorStatus(HostEntity host)
        {
            return GetCollectorStatus(host.Id, host.DeviceMode);
        }

        public async Task<IEnumerable<HostEntity>> GetAttachedModules(int hostId)
        {
            var result = await _hostRepository.GetChildrenAsync(hostId);
            return result.Where(x => x.Model.FormFactor == FormFactor.Module).ToList();
        }

        public Task<HostEntity> GetHostByGuid(Guid guid)
        {
            return _hostRepository.GetHostByGuid(guid);
        }

        /// <summary>
        /// Throws not-found for a missing host or rack. rackChanged compares the rack group that
        /// currently lists the host with the target rack, not the host's RackId field. A host
        /// listed in no rack always counts as changed.
        /// </summary>
        public async Task<HostEntity> MoveToAnotherRack(int hostId, MoveToAnotherRackModel moveToAnotherRackModel)
        {
            var host = await _hostRepository.FindOne(hostId);
            if (host != null)
            {
                var targetRack = await _groupRepository.Get(moveToAnotherRackModel.RackId).ConfigureAwait(false);
                if (targetRack != null)
                {
                    var currentRack =
                        (await _groupRepository.FindBy(GroupConstants.Rack, host.Id).ConfigureAwait(false))
                        .SingleOrDefault();
                    var rackChanged = currentRack == null || currentRack.Id != targetRack.Id;
                    host.RackId = moveToAnotherRackModel.RackId;
                    host.PositionInRack = moveToAnotherRackModel.PositionInRack;
                    // The "G" format stores the position-in-unit enum by its member name.
                    host.PositionInUnit = moveToAnotherRackModel.PositionInUnit?.ToString("G");
                    await GetValidatedTargetRackForHost(host);

                    await _hostRepository.Save(host);
                    if (rackChanged)
                    {
                        await UpdateRackIdForModules(host).ConfigureAwait(false);
                        await SetHostRack(host, false);
                    }

                    // Only host maintenance is signalled here. The configuration-changed signal
                    // sent by other write paths is not sent.
                    _cacheInvalidationInitiatorService.NotifyHostMaintenance();
                    _hostRedisNotificationService.NotifyHostUpdated(host.Id);
                    return host;
                }

                throw new VallalinNotFoundException($"Rack with id {moveToAnotherRackModel.RackId} not found");
            }

            throw new VallalinNotFoundException($"Host with id {hostId} not found");
        }

        /// <summary>
        /// Works on set differences. For example, current {1,2,3} and new {2,3,4} give reset {1}
        /// and set {4}; hosts 2 and 3 are not touched. When both sets are empty nothing is loaded,
        /// saved or signalled.
        /// </summary>
        public async Task UpdateAccountOnHostsAsync(
            IntegrationAccountEntity accountEntity,
            int[] currentHostIds,
            int[] newHostIds)
        {
            var hostIdsForReset = currentHostIds.Except(newHostIds).ToHashSet();
            var hostIdsForSet = newHostIds.Except(currentHostIds).ToHashSet();
            if (hostIdsForSet.Any() || hostIdsForReset.Any())
            {
                var hostsForReset = (await GetHosts(hostIdsForReset)).ToArray();
                var hostsForSet = (await GetHosts(hostIdsForSet)).ToArray();

                var hosts = hostsForReset.Concat(hostsForSet).ToList();

                foreach (var host in hostsForSet)
                {
                    host.IntegrationAccount = accountEntity;
                }

                // Unlinking a host also clears its management login and password along with the
                // account.
                foreach (var host in hostsForReset)
                {
                    host.IntegrationAccount = null;
                    host.ManagementLogin = null;
                    host.ManagementPassword = null;
                }

                await _hostRepository.SaveAsync(hosts);

                _cacheInvalidationInitiatorService.NotifyHostMaintenance();
                _cacheInvalidationInitiatorService.NotifyHostConfigurationChanged();
                foreach (var host in hosts)
                {
                    _hostRedisNotificationService.NotifyHostUpdated(host.Id);
                }
            }
        }

        /// <summary>
        /// Only a chassis passes its RackId down to its modules. Their rack-group membership is
        /// handled afterwards by SetHostRack.
        /// </summary>
        private async Task UpdateRackIdForModules(HostEntity host)
        {
            if (host.Model.GetChassisType() == ChassisType.Chassis)
            {
                var modules = (await GetAttachedModules(host.Id).ConfigureAwait(false)).ToList();
                foreach (var module in modules)
                {
                    module.RackId = host.RackId;
                }

                await _hostRepository.SaveAsync(modules);
            }
        }

        /// <summary>
        /// For any mode other than the exact string "MONITORING", the result allows the change and
        /// its counts stay zero.
        /// </summary>
        private async Task<CanSetDeviceModeDto> CanSetDeviceMode(string mode)
        {
            using var activity = Activity.Source.StartActivity(this, nameof(CanSetDeviceMode), ActivityKind.Internal);

            var result = new CanSetDeviceModeDto
            {
                CanSetDeviceMode = true
            };

            if (mode == "MONITORING")
            {
                try
                {
                    await _licenseSemaphoreSlim.WaitAsync();

                    // Only licenses in the Valid state count, and their MaxDeviceCount values are
                    // added together. For example, valid licenses for 20 and 30 plus an expired
                    // one for 50 give 50.
                    var maxDeviceCount = (uint)(await _licenseService.GetLicenses())
                        .Where(x => x.State == LicenseState.Valid)
                        .Sum(x => x.LicenseInfo.MaxDeviceCount);
                    var activeHostsCount = await _hostRepository.GetAllRequireLicenseInMonitoringCount();
                    // The +1 accounts for the host about to be switched. With a maximum of 10, 9
                    // monitored hosts pass (10 ≤ 10) and 10 monitored hosts fail (11 > 10).
                    if (activeHostsCount + 1 > maxDeviceCount)
                    {
                        result.CanSetDeviceMode = false;
                    }

                    // Both counts are recorded whether or not the change is allowed, so AddHost
                    // can quote them in the limitation event.
                    result.ActiveDeviceCount = activeHostsCount;
                    result.MaxDeviceCount = maxDeviceCount;
                }
                finally
                {
                    _licenseSemaphoreSlim.Release();
                }
            }

            return result;
        }

        /// <summary>
        /// Carries the license decision and, for MONITORING checks only, the counts behind it.
        /// </summary>
        private class CanSetDeviceModeDto
        {
            public bool CanSetDeviceMode { get; set; }

            public uint MaxDeviceCount { get; set; }

            public int ActiveDeviceCount { get; set; }
        }

        /// <summary>
        /// A null stateDescription clears any description left by an earlier mode change.
        /// </summary>
        private static void SetDeviceModeImpl(HostEntity host, string mode, bool isActive,
            string stateDescription = null)
        {
            host.StateDescription = stateDescription;
            host.DeviceMode = mode;
            host.IsLicensed = isActive;
        }

        /// <summary>
        /// Copies the model onto the entity and returns whether collectors must be forced to
        /// re-collect. Each connection-related field is compared with the stored value before it is
        /// overwritten, so the flag reflects real differences from what was saved.
        /// </summary>
        private async Task<bool> UpdateHostsEntity(
            HostEntity entity,
            AddHostModel model,
            bool isNew,
            UserModel user,
            bool isImport,
            bool isRestore)
        {
            var forceUpdateRequired = false;

            // A host needs either a catalog path or a catalog id at or above the root catalog's
            // id.
            if (string.IsNullOrEmpty(model.FullPath) && model.CatalogId < RootCatalog.Id)
            {
                throw new VallalinBadRequestException("Catalog is missing");
            }

            var deviceModel = await _deviceModelService.FindOne(model.ModelId);
            if (deviceModel == null)
            {
                throw new VallalinNotFoundException("Model is not found. Check your model id");
            }

            // An IP is required unless the model is a JBOD or a chassis.
            if (string.IsNullOrEmpty(model.Ip) && deviceModel.HostType.Name != HostTypeNames.JBOD &&
                deviceModel.GetChassisType() != ChassisType.Chassis)
            {
                throw new ArgumentException("IP required");
            }

            // A host given no rack position takes the chassis position instead.
            var positionInRack = model.PositionInRack ?? model.ChassisPositionInRack;
            entity.Model = deviceModel;
            if (model.Protocol != entity.Protocol)
            {
                forceUpdateRequired = true;
            }

            entity.Protocol = model.Protocol;
            entity.PositionInRack = positionInRack;
            entity.PositionInUnit = model.PositionInUnit?.ToString("G");
            entity.Slot = model.Slot;
            entity.HostType = deviceModel.HostType;
            if (model.Ip != entity.IpAddress)
            {
                forceUpdateRequired = true;
            }

            entity.IpAddress = model.Ip;
            entity.Name = model.Name;
            entity.Description = model.Description;
            if (model.ManagementLogin != entity.ManagementLogin)
            {
                forceUpdateRequired = true;
            }

            entity.ManagementLogin = model.ManagementLogin;
            string password;
            // Restore: a value carrying the encryption prefix is stored without calling Encrypt,
            // after the prefix is removed. Any other non-empty value is encrypted. An empty value
            // is replaced by a random five-character string, encrypted.
            if (isRestore)
            {
                if (!string.IsNullOrEmpty(model.ManagementPassword))
                {
                    if (model.ManagementPassword.StartsWith(HostXlsxPasswordEncryptionPrefix.Value))
                    {
                        password =
                            model.ManagementPassword.Replace(HostXlsxPasswordEncryptionPrefix.Value, string.Empty);
                    }
                    else
                    {
                        password = _encryptor.Encrypt(model.ManagementPassword);
                    }
                }
                else
                {
                    string generatedPassword = RandomStringGenerator.Generate(5);
                    password = _encryptor.Encrypt(generatedPassword);
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(model.ManagementPassword))
                {
                    // Import values are taken as already encrypted. On an update, a value equal to
                    // the stored one is the stored ciphertext sent back, so it is kept rather than
                    // encrypted twice. New plaintext is encrypted, and an empty value is stored as
                    // given.
                    var passwordIsEncrypted = isImport ||
                                             !isNew && entity.ManagementPassword == model.ManagementPassword;
                    password = passwordIsEncrypted ? model.ManagementPassword : _encryptor.Encrypt(model.ManagementPassword);
                }
                else
                {
                    password = model.ManagementPassword;
                }
            }

            // Imported hosts get a five-minute monitoring pause starting at network time from an
            // NTP query, or at local UTC when that returns null.
            if (isImport)
            {
                entity.DoNotMonitorDurationMins = 5;
                entity.DoNotMonitorStart = await Ntp.GetNetworkTime("pool.ntp.org").ConfigureAwait(false) ??
                                           DateTime.UtcNow;
            }

            if (password != entity.ManagementPassword)
            {
                forceUpdateRequired = true;
            }

            entity.ManagementPassword = password;
            if (model.SnmpCommunity != entity.SnmpCommunity)
            {
                forceUpdateRequired = true;
            }

            entity.SnmpCommunity = model.SnmpCommunity;
            if (model.SnmpVersion != entity.SnmpVersion)
            {
                forceUpdateRequired = true;
            }

            entity.SnmpVersion = SnmpConverter.ToDbSnmpVersion(model.SnmpVersion);
            // Only for a new module added interactively under a parent: the rack comes from the
            // rack group that holds the parent. It is written back into the model, so AddHost's
            // later RackId check sees it. With no such group, RackId becomes null.
            if (entity.Model.FormFactor == FormFactor.Module && model.ParentHostId.HasValue && isNew &&
                !isImport && !isRestore)
            {
                var parentHostRack = (await _groupRepository
                    .FindBy(GroupConstants.Rack, model.ParentHostId.Value).ConfigureAwait(false)).FirstOrDefault();
                model.RackId = parentHostRack?.Id;
            }
            entity.RackId = model.RackId;
            entity.ParentHostId = model.ParentHostId;
            if (model.SantricityIp != entity.SantricityIp)
            {
                forceUpdateRequired = true;
            }

            entity.SantricityIp = model.SantricityIp;
            if (model.ControllerIp2 != entity.ControllerIp2)
            {
                forceUpdateRequired = true;
            }

            entity.ControllerIp2 = model.ControllerIp2;
            entity.StorageSystemId = model.SystemId;
            entity.Wwn = model.Wwn;
            entity.TrayRef = model.TrayRef;
            entity.SerialNumber = model.SerialNumber;
            // These nullable flags change the entity only when the model supplies them.
            if (model.ErrorCompensation.HasValue)
            {
                entity.ErrorCompensation = model.ErrorCompensation.Value;
            }

            if (model.TrackReferenceConfig.HasValue)
            {
                entity.TrackReferenceConfig = model.TrackReferenceConfig.Value;
            }

            // New hosts are always marked licensed here. Existing hosts change only when the model
            // gives a value.
            if (isNew)
            {
                entity.IsLicensed = true;
            }
            else if (model.IsLicensed.HasValue)
            {
                entity.IsLicensed = model.IsLicensed.Value;
            }

            if (model.IsImported.HasValue)
            {
                entity.IsImported = model.IsImported.Value;
            }

            // A profile change deletes the host's sensor ranges right away, before the entity is
            // saved, and forces re-collection.
            if (entity.ProfileId != model.ProfileId)
            {
                entity.ProfileId = model.ProfileId;
                await _sensorRangeService.DeleteAllByHostId(entity.Id).ConfigureAwait(false);
                forceUpdateRequired = true;
            }

            entity.NetAppOption = model.NetAppOption?.ToString("G");
            // Existing hosts must arrive with their Guid. New hosts keep a supplied Guid or get a
            // fresh one.
            if (!isNew && !model.Guid.HasValue)
            {
                throw new VallalinBadRequestException("Guid is missing");
            }

            entity.Guid = model.Guid ?? Guid.NewGuid();
            entity.Mac = model.Mac;
            entity.Mac2 = model.Mac2;
            // New hosts start in the Undefined state, stored by enum name.
            if (isNew)
            {
                entity.State = HostStatus.Undefined.ToString("G");
            }

            if (await UpdateIntegrationAccountOnHost(entity, model.IntegrationAccountId))
            {
                forceUpdateRequired = true;
            }

            // The catalog is settled last, and it may throw for a missing catalog or a missing
            // permission after the entity fields are already changed in memory.
            await UpdateCatalogForHost(entity, model, user, isNew);
            // The non-short-circuit & still yields false for every new host. For example, an
            // existing host whose IP changed returns true, and a new host returns false.
            return !isNew & forceUpdateRequired;
        }

        /// <summary>
        /// Merges the model's attributes into the collected list, matching names
        /// case-insensitively. A model attribute with no collected match is added with a null
        /// value. A differing non-null model value replaces the collected one. Collected attributes
        /// absent from the model stay. The caller's list is changed when one is passed.
        /// </summary>
        private async Task CreteHostAttributes(List<HostAttributeModel> attributeModels, HostEntity host,
            List<Tuple<HostAttributeInfo, object>> attributesWithValues)
        {
            attributeModels ??= new List<HostAttributeModel>();
            attributesWithValues ??= new List<Tuple<HostAttributeInfo, object>>();
            foreach (var hostAttributeModel in attributeModels)
            {
                var attrWithValue = attributesWithValues.FirstOrDefault(x =>
                    string.Equals(x.Item1.Name, hostAttributeModel.Name, StringComparison.InvariantCultureIgnoreCase));
                if (attrWithValue == null)
                {
                    attributesWithValues.Add(new Tuple<HostAttributeInfo, object>(new HostAttributeInfo
                    {
                        Name = hostAttributeModel.Name,
                        Title = hostAttributeModel.Title,
                        Required = hostAttributeModel.Required,
                        SourceVar = hostAttributeModel.SourceVar
                    }, null));
                }
                else if (hostAttributeModel.Value != null && hostAttributeModel.Value != attrWithValue.Item2?.ToString())
                {
                    attributesWithValues.Remove(attrWithValue);
                    attributesWithValues.Add(new Tuple<HostAttributeInfo, object>(attrWithValue.Item1,
                        hostAttributeModel.Value));
                }
            }

            // The host's profile attributes are replaced only when the merged list has entries. An
            // empty merge leaves the stored attributes as they are.
            if (attributesWithValues.Any())
            {
                await _hostAttributeRepository.ReplaceProfileAttributesForHosts(
                        new HashSet<int> { host.Id },
                        attributesWithValues.Select(x => x.Item1.ToEntity(host, x.Item2)).ToList());
            }
        }

        /// <summary>
        /// With collected values, this falls back to the full replace in CreteHostAttributes.
        /// Otherwise model values are matched to stored attributes by Id, unknown ids are ignored,
        /// and all of the host's profile attributes are saved when any value differs.
        /// </summary>
        private async Task UpdateHostAttributes(List<HostAttributeModel> attributeModels, HostEntity host,
            List<Tuple<HostAttributeInfo, object>> attributesWithValues)
        {
            if (attributesWithValues != null)
            {
                await CreteHostAttributes(attributeModels, host, attributesWithValues).ConfigureAwait(false);
            }
            else if (attributeModels != null && attributeModels.Any())
            {
                var anyChange = false;
                var attributeEntities = (await _hostAttributeRepository.GetProfileAttributeByHostId(host.Id)
                    .ConfigureAwait(false)).ToDictionary(x => x.Id);
                foreach (var attributeModel in attributeModels)
                {
                    if (attributeEntities.TryGetValue(attributeModel.Id, out var attributeEntity))
                    {
                        if (attributeEntity.Value != attributeModel.Value)
                        {
                            anyChange = true;
                        }

                        attributeEntity.Value = attributeModel.Value;
                    }
                }

                if (anyChange)
                {
                    await _hostAttributeRepository
                        .Save(attributeEntities.Select(x => x.Value).ToList())
                        .ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// For an existing host, the host is first removed from a rack group that lists it but no
        /// longer matches its RackId, then added to the validated target. Chassis modules are
        /// processed the same way recursively. A null RackId only removes the host.
        /// </summary>
        private async Task SetHostRack(HostEntity host, bool newHost)
        {
            if (!newHost)
            {
                var oldRack = await _groupRepository.FindRackByHostId(host.Id);
                if (oldRack != null && oldRack.Id != host.RackId)
                {
                    var toRemove = oldRack.Hosts.SingleOrDefault(x => x.Id == host.Id);
                    oldRack.Hosts.Remove(toRemove);
                    await _groupRepository.Save(oldRack);
                }
            }

            if (host.RackId != null)
            {
                var rack = await GetValidatedTargetRackForHost(host);
                if (rack != null)
                {
                    await _groupRepository.Save(rack);
                }
            }

            if (host.Model.GetChassisType() == ChassisType.Chassis)
            {
                var modules = (await GetAttachedModules(host.Id).ConfigureAwait(false)).ToList();
                foreach (var module in modules)
                {
                    await SetHostRack(module, newHost).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Returns null when the host has no RackId. Otherwise it adds the host to the group's
        /// Hosts collection or updates its positions there, in memory only. Saving the group is up
        /// to the caller, as SetHostRack does.
        /// </summary>
        private async Task<GroupEntity> GetValidatedTargetRackForHost(HostEntity host)
        {
            if (!host.RackId.HasValue)
            {
                return null;
            }

            var group = await _groupRepository.Get(host.RackId.Value);
            if (group == null)
            {
                throw new VallalinNotFoundException($"Group with id {host.RackId} is not found");
            }

            if (GroupHostValidator.ValidateGroupHostType(host, group.GroupType))
            {
                var h = group.Hosts.FirstOrDefault(x => x.Id == host.Id);
                if (h == null)
                {
                    group.Hosts.Add(host);
                }
                else
                {
                    h.PositionInRack = host.PositionInRack;
                    h.PositionInUnit = host.PositionInUnit;
                }
            }
            else
            {
                throw new VallalinBadRequestException("Host type is not compatible with group type");
            }

            // Position clashes are checked only for rack groups, over the whole host set including
            // the host just placed.
            if (string.Equals(group.GroupType.Name, GroupConstants.Rack, StringComparison.InvariantCultureIgnoreCase))
            {
                if (!RackValidationService.ValidateHosts(new HashSet<HostEntity>(group.Hosts)))
                {
                    throw new VallalinBadRequestException("Some hosts are placed in same positions");
                }
            }

            return group;
        }

        private Task<HostStatusDataDTO> GetCollectorStatus(HostGuiModel host)
        {
            return GetCollectorStatus(host.Id, host.DeviceMode);
        }

        /// <summary>
        /// Precedence: an Ok polling status wins even in service mode. Next, SERVICE mode reports a
        /// default status with a service-mode message. A host without a status record is Undefined
        /// with empty info. RecoveryNeeded is shown as Undefined but keeps its info. Anything else
        /// is returned as stored.
        /// </summary>
        public async Task<HostStatusDataDTO> GetCollectorStatus(int hostId, string deviceMode)
        {
            var pollingStatus = await _hostStatusRepository.FindOne(hostId);

            if (pollingStatus != null && pollingStatus.Status == HostStatus.Ok.ToString("G"))
                return new HostStatusDataDTO(hostId, pollingStatus.Status, pollingStatus.Info,
                    pollingStatus.UpdateTimeUtc);

            if (deviceMode == "SERVICE")
                return new HostStatusDataDTO(hostId, default(HostStatus), "Устройство в сервисном режиме");

            if (!_hostStatusRepository.Exists(hostId))
                return new HostStatusDataDTO(hostId, HostStatus.Undefined, "");

            // A second read happens only when the first returned null but Exists now reports a
            // record.
            pollingStatus ??= await _hostStatusRepository.FindOne(hostId);

            if (pollingStatus.Status == HostStatus.RecoveryNeeded.ToString())
                return new HostStatusDataDTO(hostId, HostStatus.Undefined, pollingStatus.Info);

            return new HostStatusDataDTO(pollingStatus.Id, pollingStatus.Status, pollingStatus.Info,
                pollingStatus.UpdateTimeUtc);
        }

        /// <summary>
        /// Returns true only when the account actually changes. An id that finds no account leaves
        /// the current one in place and returns false. A null id clears an existing account.
        /// </summary>
        private async Task<bool> UpdateIntegrationAccountOnHost(HostEntity entity, int? integrationAccountId)
        {
            var result = false;
            if (integrationAccountId.HasValue)
            {
                if (entity.IntegrationAccount == null || entity.IntegrationAccount.Id != integrationAccountId.Value)
                {
                    var integrationAccount = await _integrationAccountRepository.Get(integrationAccountId.Value);
                    if (integrationAccount != null)
                    {
                        entity.IntegrationAccount = integrationAccount;
                        result = true;
                    }
                }
            }
            else if (entity.IntegrationAccount != null)
            {
                entity.IntegrationAccount = null;
                result = true;
            }

            return result;
        }

        private async Task UpdateCatalogForHost(HostEntity entity, AddHostModel model, UserModel user, bool isNew)
        {
            // Any non-null FullPath takes the path route, even when CatalogId is also set. The id
            // route runs, and checks permission, only when the catalog really changes.
            if (model.FullPath is not null)
            {
                await ActualizeCatalogTreeForHost(entity, model, user, isNew);
            }
            else if (entity.Catalog == null || entity.Catalog.Id != model.CatalogId)
            {
                var catalog = await _catalogRepository.Get(model.CatalogId);
                if (catalog == null)
                {
                    throw new VallalinNotFoundException($"Catalog with id {model.CatalogId} not found");
                }

                if (!await _obacConfiguration.HasPermissionOnCatalog(user.Id, catalog,
                        ObacPermissions.PermissionDeviceAdmin))
                {
                    throw new VallalinPermissionException("Permission denied on catalog");
                }

                entity.Catalog = catalog;
            }
        }

        /// <summary>
        /// Walks the separator-split path from the root. The first segment must name the root
        /// catalog, ignoring case. Each further segment is matched among the current catalog's
        /// children, ignoring case, and is created and logged when missing. For example, a path of
        /// root, then "A", then "B" creates "B" under "A" when "A" exists and "B" does not.
        /// </summary>
        private async Task ActualizeCatalogTreeForHost(HostEntity entity, AddHostModel model, UserModel user,
            bool isNew)
        {
            var rootCatalog = await _catalogRepository.Get(RootCatalog.Id);
            var catalogNames = model.FullPath.Split(CatalogConstants.Separator);

            if (catalogNames.Length != 0)
            {
                if (!string.Equals(catalogNames.First(), rootCatalog.Name, StringComparison.InvariantCultureIgnoreCase))
                {
                    throw new VallalinBadRequestException("Root catalog name mismatch");
                }

                var currentCatalog = rootCatalog;

                foreach (var catalogName in catalogNames.Skip(1))
                {
                    var catalog =
                        currentCatalog.Children.FirstOrDefault(x =>
                            string.Equals(x.Name, catalogName, StringComparison.InvariantCultureIgnoreCase));
                    if (catalog == null)
                    {
                        catalog = await _catalogRepository.Create(new CatalogEntity
                        {
                            Name = catalogName,
                            Parent = currentCatalog,
                            Children = new List<CatalogEntity>(),
                            Objects = new List<HostEntity>()
                        });
                        var logModel = new LogModel(
                            LogName.CatalogOperation,
                            user.Username,
                            user.Id,
                            $"Каталог {catalog.Name}({catalog.Id}) создан.");

                        await _vallalinLogger.LogAsync(logModel.ToLogString());
                    }

                    currentCatalog = catalog;
                }

                // Device-admin permission on the final catalog is required even when the host
                // already sits in it.
                if (!await _obacConfiguration.HasPermissionOnCatalog(user.Id, currentCatalog,
                        ObacPermissions.PermissionDeviceAdmin))
                {
                    throw new VallalinPermissionException("Permission denied on catalog");
                }

                if (entity.Catalog == null || entity.Catalog.Id != currentCatalog.Id)
                {
                    // Moving an existing host also needs device-admin permission on the host
                    // itself, and the move is logged. New hosts skip both.
                    if (!isNew)
                    {
                        if (!await _obacConfiguration.HasPermissionOnHost(user.Id, entity, this,
                                ObacPermissions.PermissionDeviceAdmin))
                        {
                            throw new VallalinPermissionException("Permission denied on host");
                        }

                        var log = new LogModel
                        (LogName.DeviceCatalogChanged,
                            user.Username,
                            user.Id,
                            $"Устройство {HostDumper.DumpFullName(entity)} перенесено в каталог {currentCatalog.Name} ({currentCatalog.Id})");
                        await _vallalinLogger.LogAsync(log.ToLogString());
                    }

                    entity.Catalog = currentCatalog;
                }
            }
        }

        /// <summary>
        /// The collector status is always set. The firmware and time fields are read from the state
        /// JSON's "general" object, each from its nested "value" entry. Any piece that is missing
        /// or not an object leaves that GUI field unchanged.
        /// </summary>
        private async Task AddRedisDataImpl(HostGuiModel entity)
        {
            entity.NewStatus = await GetCollectorStatus(entity);

            JObject general;
            JObject stateJson = await _stateJsonRedisRepository.GetStateJson(entity.Id);
            if (stateJson is not null &&
                stateJson["general"] is JObject g && g != null)
            {
                general = g;

                if (general.TryGetValue("biosVersion", out var biosVersion) &&
                    biosVersion is JObject biosVersionObj && biosVersionObj.TryGetValue("value", out var biosVersionValue))
                {
                    entity.BiosVersion = biosVersionValue?.Value<string>();
                }

                if (general.TryGetValue("bmcVersion", out var bmcVersion) &&
                    bmcVersion is JObject bmcVersionObj && bmcVersionObj.TryGetValue("value", out var bmcVersionObjValue))
                {
                    entity.BmcVersion = bmcVersionObjValue?.Value<string>();
                }

                if (general.TryGetValue("partNumber", out var partNumber) &&
                    partNumber is JObject partNumberObj && partNumberObj.TryGetValue("value", out var partNumberObjValue))
                {
                    entity.PartNumber = partNumberObjValue?.Value<string>();
                }

                if (general.TryGetValue("chassisTime", out var localTime) &&
                    localTime is JObject localTimeObj && localTimeObj.TryGetValue("value", out var localTimeObjValue))
                {
                    // The chassis time is read as a nullable DateTime, so an empty value yields
                    // null instead of throwing.
                    entity.LocalTime = localTimeObjValue?.Value<DateTime?>();
                }
            }
        }

        /// <summary>
        /// HostDate is the host's device time derived from local now, while CreateDate is server
        /// UTC. The short message goes into Sensor and the full text into Message.
        /// </summary>
        private Task CreateHostEvent(HostEntity host, string shortMessage, string fullMessage)
        {
            return _hostEventRepository.Create(new HostEventEntity
            {
                HostDate = host.GetDeviceTime(DateTime.Now),
                CreateDate = DateTime.UtcNow,
                Host = host,
                Sensor = shortMessage,
                Message = fullMessage
            });
        }

        internal async Task MarkObsoleteEventsInActive(int hostId, CoreService.AggregatedStatus newStatus)
        {
            // Every sensor not in the Stopped state contributes its parameter code. The repository
            // decides from this set which of the host's events become inactive.
            var activeParameterCodes =
                newStatus.SensorsStatuses.Where(o => o.Status != HostStatus.Stopped)
                    .Select(x => x.ParameterCode).ToHashSet();
            
            await _hostEventRepository.MarkObsoleteInActive(activeParameterCodes, hostId);
        }
    }
}
