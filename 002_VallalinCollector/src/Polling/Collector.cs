/*
 * Builds this collector's polling work from the host database and keeps it in step with host
 * changes. At startup, Run loads the hosts for this collector and turns each into a CollectorTask.
 * It hangs each host's descendants under that task as a tree and hands the trees to the shared
 * CollectorTaskScheduler. After that, Run only reports liveness to the CollectorMonitor once per
 * refresh period. Host create, delete, update and poll events, and a device-model-database
 * message, rebuild the affected tree from its root host and swap it into the scheduler, which
 * matches tasks by Id.
 */
using Autofac;
using Vallalin.Collector.NotificationRule;
using Vallalin.Collector.Services;
using Vallalin.Common.Enums;
using Vallalin.Common.Services.Config;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Redis.Repositories;
using Vallalin.Dal.Repositories;
using Vallalin.Dal.Repositories.DeviceProfile;
using Vallalin.Dal.Repositories.Host;
using Vallalin.Dal.Repositories.HostAttribute;
using Vallalin.Dal.Synchronization.Host;
using Vallalin.Dal.TextTemplates.HostEvents;
using Vallalin.Inventory.DeviceModels;
using Vallalin.SharedLogic.Polling;
using Vallalin.SharedLogic.Services;
using Vallalin.SharedLogic.Services.HostNotification;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Collector.Polling.CollectorTasks;

namespace Vallalin.Collector.Polling
{
    internal class Collector : ICollector
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(Collector));

        private readonly ConfigService _configService;
        private readonly HostService _hostService;
        private readonly CoreService _coreService;
        private readonly NotificationRuleManager _notificationRuleManager;
        private readonly DeviceModelDataCollector _deviceModelDataCollector;
        private readonly IDeviceProfileRepository _deviceProfileRepository;
        private readonly IHostAttributeRepository _hostAttributeRepository;
        private readonly RedisPubSubRepository _redisPubSubRepository;
        private readonly HostInfoFactory _hostInfoFactory;
        private readonly CollectorMonitor _monitor;
        private readonly HostRepository _hostRepository;
        private readonly InventoryService _inventoryService;
        private readonly PingService _pingService;
        private readonly ProfileJsonDatabaseService _profileService;
        private readonly CollectorTaskScheduler _taskScheduler;
        private readonly IHostDistributedSynchronizer _hostDistributedSynchronizer;
        private readonly HostEventMessageBuilder _hostEventMessageBuilder;
        private readonly DynamicCompensationSettingsService _dynamicCompensationSettingsService;
        private readonly CacheInvalidationInitiatorService _cacheInvalidator;

        /// <summary>
        /// Sized in the constructor to the configured collector thread count and passed into every
        /// task this collector creates, so all of them share it.
        /// </summary>
        private readonly CollectorTaskSemaphore _semaphore;

        public Collector(ConfigService configService, HostRepository hostRepository, HostService hostService, CoreService coreService, NotificationRuleManager notificationRuleManager, PingService pingService, InventoryService inventoryService, ProfileJsonDatabaseService profileService, DeviceModelDataCollector deviceModelDataCollector, IDeviceProfileRepository deviceProfileRepository, IHostAttributeRepository hostAttributeRepository, RedisPubSubRepository redisPubSubRepository, HostInfoFactory hostInfoFactory, CollectorMonitor monitor, HostRedisSubscriptionService hostSubscriptionService, CollectorTaskScheduler taskScheduler, CollectorTaskSemaphore semaphore, IHostDistributedSynchronizer hostDistributedSynchronizer, HostEventMessageBuilder hostEventMessageBuilder, DynamicCompensationSettingsService dynamicCompensationSettingsService, CacheInvalidationInitiatorService cacheInvalidator)
        {
            _configService = configService;
            _hostRepository = hostRepository;
            _hostService = hostService;
            _coreService = coreService;
            _notificationRuleManager = notificationRuleManager;
            _pingService = pingService;
            _inventoryService = inventoryService;
            _profileService = profileService;
            _deviceModelDataCollector = deviceModelDataCollector;
            _deviceProfileRepository = deviceProfileRepository;
            _hostAttributeRepository = hostAttributeRepository;
            _redisPubSubRepository = redisPubSubRepository;
            _hostInfoFactory = hostInfoFactory;
            _monitor = monitor;
            _semaphore = semaphore;
            _taskScheduler = taskScheduler;
            _hostDistributedSynchronizer = hostDistributedSynchronizer;
            _hostEventMessageBuilder = hostEventMessageBuilder;
            _dynamicCompensationSettingsService = dynamicCompensationSettingsService;
            _cacheInvalidator = cacheInvalidator;

            // Both must be initialized before Run loads tasks: the scheduler's poll rate sets the
            // random start delay and the interval between runs, and the semaphore's size is the
            // thread limit.
            _taskScheduler.Initialize(configService.PollingProps.RefreshRate.collector);
            semaphore.Initialize(configService.PollingProps.Threads.collector);
            // Subscriptions start here, so events can arrive before Run has loaded the initial
            // tasks; an update that comes that early finds no matching task in the scheduler and
            // is dropped.
            hostSubscriptionService.HostActionExecuted += OnHostActionExecuted;
            redisPubSubRepository.Sub<string>(CacheInvalidationRedisChannels.DeviceModelDatabaseUpdated, OnDeviceModelDatabaseUpdated);
            redisPubSubRepository.Sub<string>(CacheInvalidationRedisChannels.BackupRestore, OnDzBackupRestore);
        }

        public async Task Run()
        {
            _log.Info
            (
                $"{GetType().Name} started with refresh rate {_configService.PollingProps.RefreshRate.collector} (per thread) and max threads {_configService.PollingProps.Threads.collector}"
            );

            IReadOnlyCollection<ICollectorTask> tasks = await GetCollectorTasks();
            _taskScheduler.Load(tasks);

            // Loops without end; the scheduler's timers drive the actual collection, and this loop
            // only reports liveness once per refresh period, which the monitor counts across all
            // collector instances.
            while (true)
            {
                _monitor.NotifyCollectorInstanceIsWorking();
                await Task.Delay(_configService.PollingProps.RefreshRate.collector);
            }
        }

        private async Task<IReadOnlyCollection<ICollectorTask>> GetCollectorTasks()
        {
            IList<HostEntity> hosts = await _hostRepository.GetHostsForCollector();
            CollectorTask[] tasks = hosts.Select(CreateTask).ToArray();

            foreach (CollectorTask task in tasks)
            {
                // Trees are built one at a time, with one repository query for children per host
                // in every tree.
                await AttachChildren(task);
            }

            return tasks;
        }

        private async Task OnHostActionExecuted(HostActionEventArgs e)
        {
            switch (e.Action)
            {
                case HostAction.Create:
                    // GetCollectorTask returns the task for the host's top ancestor, so for a
                    // child host the task's Id is the root's Id, not e.HostId.
                    ICollectorTask task = await GetCollectorTask(e.HostId);
                    if (task != null)
                    {
                        // only start collection on newly created task that is the top parent (if the newly created host is a child under a host that is processed it can interfere with the existing host)
                        if (task.Id == e.HostId)
                        {
                            _taskScheduler.Enqueue(task, TimeSpan.Zero);
                        }
                        else
                        {
                            // A new child host reaches the scheduler by rebuilding its root's tree
                            // and swapping that tree in for the scheduled root task.
                            _taskScheduler.TryUpdateTask(task);
                        }
                    }
                    break;
                case HostAction.Delete:
                    // The scheduler matches on the Id of scheduled tasks, which are tree roots, so
                    // deleting a child host removes nothing here.
                    _taskScheduler.TryRemove(e.HostId);
                    break;
                case HostAction.Update:
                case HostAction.Poll:
                    // The reload happens after a fixed five-second pause, so the tree is rebuilt
                    // from what the repository holds at that later point.
                    await Task.Delay(TimeSpan.FromSeconds(5));
                    ICollectorTask updatedTask = await GetCollectorTask(e.HostId);
                    if (updatedTask != null)
                    {
                        // A Poll passes force, which makes the scheduler cancel the running task
                        // before waiting for it; any successful swap then runs the rebuilt tree at
                        // once.
                        _taskScheduler.TryUpdateTask(updatedTask, e.Action == HostAction.Poll);
                    }
                    break;
            }
        }

        /// <summary>
        /// Rebuilds every tree from the database and offers each one to the scheduler; a tree whose
        /// root is not already scheduled is not added, because TryUpdateTask only replaces existing
        /// entries. Being async void, it returns to the Redis subscriber before the work finishes.
        /// </summary>
        private async void OnDeviceModelDatabaseUpdated(string obj)
        {
            var collectorTasks = await GetCollectorTasks().ConfigureAwait(false);

            foreach (var collectorTask in collectorTasks)
            {
                _taskScheduler.TryUpdateTask(collectorTask);
            }
        }

        private async void OnDzBackupRestore(string obj)
        {
        }

        private async Task<ICollectorTask?> GetCollectorTask(int hostId)
        {
            CollectorTask? task = null;

            var host = await _hostRepository.FindOne(hostId);
            _log.Debug($"Loaded data for {host?.Id}-{host?.IpAddress}");

            // Climbs ParentHostId links to the root, so the returned task covers the whole tree
            // that contains the host; if an ancestor is not found, host becomes null and the
            // method returns null.
            while (host is { ParentHostId: not null })
            {
                host = await _hostRepository.FindOne(host.ParentHostId.Value);
            }

            if (host != null)
            {
                task = CreateTask(host);
                await AttachChildren(task);
            }

            return task;
        }

        private CollectorTask CreateTask(HostEntity host)
        {
            return new CollectorTask
            (
                host,
               _coreService,
                _notificationRuleManager,
                _pingService,
                _configService,
                _inventoryService,
                _profileService,
                _hostService,
                _hostRepository,
                _deviceModelDataCollector,
                _deviceProfileRepository,
                _hostAttributeRepository,
                _redisPubSubRepository,
                _hostInfoFactory,
                _semaphore,
                _hostEventMessageBuilder,
                _hostDistributedSynchronizer,
                _dynamicCompensationSettingsService,
                _cacheInvalidator
            );
        }

        /// <summary>
        /// Recursively builds the tree below task. Children whose model reports the
        /// VallalinServerRedundancy data source are split off. Each of them gets a copy of the
        /// parent's HostInfo that keeps only its own TrayRef, and they are attached after the other
        /// children. Example: a root with ordinary child A and redundancy child B attaches A, then
        /// B carrying the root's HostInfo, then builds A's subtree and finally B's.
        /// </summary>
        private async Task AttachChildren(CollectorTask task)
        {
            var childrenHosts = await _hostRepository.GetChildrenAsync(task.Id);

            // An empty child list ends the recursion at this host.
            if (childrenHosts.Count > 0)
            {
                var slaveChildrenHosts = childrenHosts
                    .Where(x => x.Model.GetDataSource() == DataSource.VallalinServerRedundancy)
                    .ToList();

                childrenHosts = childrenHosts.Except(slaveChildrenHosts).ToList();

                CollectorTask[] children = childrenHosts.Select(CreateTask).ToArray();

                task.AttachChildren(children);

                var slaveChildren = slaveChildrenHosts.Select(CreateTask).ToArray();
                foreach (var slaveChild in slaveChildren)
                {
                    UpdateChildHostInfo(task, slaveChild);
                }

                task.AttachChildren(slaveChildren);

                foreach (CollectorTask child in children)
                {
                    await AttachChildren(child);
                }

                foreach (CollectorTask slaveChild in slaveChildren)
                {
                    await AttachChildren(slaveChild);
                }
            }
        }

        private static void UpdateChildHostInfo(CollectorTask parent, CollectorTask child)
        {
            // The parent's HostInfo is cloned rather than assigned, and the child's TrayRef is the
            // only value carried over from the child's own HostInfo.
            var hostInfo = parent.HostInfo.Clone();
            hostInfo.TrayRef = child.HostInfo.TrayRef;
            child.HostInfo = hostInfo;
        }
    }
}
