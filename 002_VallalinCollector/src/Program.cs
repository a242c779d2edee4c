/*
 * Starts the collector service. It sets up logging, thread-pool minimums and a global exception
 * trap, runs schema migrations, and totals licensed device capacity before bringing up the event,
 * cache, host-sync and settings listeners. Each step resolves its service from
 * VallalinApp.Container, whose static constructor builds the container on first use, so logging is
 * configured before any registered component is created. After publishing a collector-started
 * system event, Main awaits CollectorsAggregator.RunCollectors, and the process ends when that
 * returns.
 */
using System.Configuration;
using Autofac;
using Vallalin.Collector;
using Vallalin.Collector.NotificationRule;
using Vallalin.Collector.Polling;
using Vallalin.Collector.Services;
using Vallalin.Common;
using Vallalin.Common.Enums;
using Vallalin.Common.Events;
using Vallalin.Common.Exceptions;
using Vallalin.Common.Licensing;
using Vallalin.Common.Services.Config;
using Vallalin.Dal;
using Vallalin.Dal.Redis;
using Vallalin.Dal.Redis.Repositories;
using Vallalin.Dal.Synchronization.Host;
using Vallalin.Dal.TextTemplates.SystemEvents;
using Vallalin.Inventory;
using Vallalin.SharedLogic;
using Vallalin.SharedLogic.Events;
using Vallalin.SharedLogic.Licensing;
using Vallalin.SharedLogic.Services;
using Vallalin.SharedLogic.Services.HostNotification;
using Vallalin.SharedLogic.Services.SystemLogSettings;
using Vallalin.SharedLogic.SystemEvent;
using log4net;
using log4net.Config;
using log4net.Repository;

namespace Vallalin.Collector;

internal class Program
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(Program));
    
    private static async Task Main(string[] args)
    {
        KeepReferenceToDzTools();

        SetupLogging();
        SetupIoThreads();
        SetupUnhandledExceptionTrapper();

        // Npgsql reads this switch when it first maps timestamps, so it must be set before the
        // migrator opens a connection; it keeps the older DateTime handling for timestamp columns.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

        // Schema migrations run before anything reads the database.
        VallalinApp.Container.Resolve<Vallalin.Dal.DbMigration.DbMigrator>().Run();

        // The licensed device limit is computed before the collectors start running.
        await SetupLimitations();

        SetupCollector();

        SetupEventBus();

        SetupCacheInvalidation();

        SetupHostSubscription();

        await ResetHostSynchronizer();

        SetupTimeZoneCacheInvalidation();

        await SetupNotificationAlertCleanup();

        await SetupFromConfigToDbSettingsWriter();
        
        SetupSystemLogSettingsUpdater();

        SetupDynamicCompensationSettingsService();

        var cfg = VallalinApp.Container.Resolve<ConfigService>();
        Log.Debug($"IPMI tool path: {cfg.IpmiToolPath} __");
        Log.InfoFormat($"Vallalin Collector service started in stub mode {cfg.StubProps.Mode}, stubFolder={cfg.StubProps.StubFolder}");

        var collectorsAggregator = VallalinApp.Container.Resolve<CollectorsAggregator>();

        var stubsModeRepository = VallalinApp.Container.Resolve<CollectorStubModeRepository>();
        await stubsModeRepository.Save(cfg.StubProps.Mode);
        
        await ProduceSystemEventAboutCollectorStart();

        // Returns only when all collectors stop; until then Main stays suspended here and the
        // service keeps running.
        await collectorsAggregator.RunCollectors();

        Log.Debug("All pollers stopped");
    }
    
    private static void SetupIoThreads()
    {
        // A missing setting falls back to 248, but a non-numeric one makes int.Parse throw and
        // aborts startup.
        int minIOThreads =
            int.Parse(ConfigurationManager.AppSettings["MinIOThreads"] ?? "248");

        int minAsyncIOThreads =
            int.Parse(ConfigurationManager.AppSettings["MinAsyncIOThreads"] ?? "248");

        // The first argument is the worker-thread minimum and the second the I/O completion-thread
        // minimum; SetMinThreads returns false and changes nothing if either value is invalid or
        // above the current maximum.
        if (ThreadPool.SetMinThreads(minIOThreads, minAsyncIOThreads))
        {
            Log.Debug($"The minimum number of threads was set successfully to {minIOThreads}, {minAsyncIOThreads}");
        }
        else
        {
            Log.Debug("The minimum number of threads was not changed");
        }
    }

    private static void SetupLogging()
    {
        ILoggerRepository logRepo = LogManager.GetRepository(System.Reflection.Assembly.GetEntryAssembly());
        // The path is relative to the process working directory, not the executable folder, so
        // starting from another directory loads a different config or none.
        XmlConfigurator.Configure(logRepo, new FileInfo("./log4net.config"));
    }

    private static void SetupUnhandledExceptionTrapper()
    {
        // Add global exception handler to log all unhandled exceptions
        var _ = VallalinApp.Container.Resolve<UnhandledExceptionTrapper>();
    }

    private static async Task SetupLimitations()
    {
        // Accumulates across licenses: two licenses that pass validation with DeviceCount 50 and
        // 100 give 150, and with no valid license the limit stays 0.
        var maxSupportedDeviceCount = 0U;

        var deviceCountTracker = SetupDeviceCountTracking();

        var licenseManager = VallalinApp.Container.Resolve<LicenseManager>();

        var licenses = await licenseManager.SafelyLoadLicensesAsync();
        foreach (var license in licenses)
        {
            // Version-matching errors are excluded, so a license that fails only on version still
            // counts toward the total.
            var licenseErrors = (await license.ValidateAsActivated()).ErrorsExceptVersionMatching.ToList();
            if (!licenseErrors.Any())
            {
                // uint.Parse throws on a value that is not a non-negative number, and nothing here
                // catches it, so startup ends.
                maxSupportedDeviceCount += uint.Parse(license.Features[LicenseFeatures.DeviceCount]);
                continue;
            }
            
            Log.Warn($"Invalid license {license.Id}.{Environment.NewLine}" +
                           $"License errors:{Environment.NewLine}{string.Join(Environment.NewLine, licenseErrors)}");
        }
        
        // Pushed once after every license is checked, so the tracker gets the final total rather
        // than partial sums.
        deviceCountTracker.UpdateMaxSupportedDeviceCount(maxSupportedDeviceCount);
        Log.Info($"Collector started with {maxSupportedDeviceCount} licensed devices");
    }

    private static void SetupCollector()
    {
        var cfg = VallalinApp.Container.Resolve<ConfigService>();

        // Override host from Environment
        cfg.RedisProperties.Host = Environment.GetEnvironmentVariable("REDIS_HOST") ?? "localhost";
        Log.Info("Using DB host " + cfg.DbProps.PgHost);
    }

    private static void SetupEventBus()
    {
        var eventBus = VallalinApp.Container.Resolve<EventBus>();
        // The consumer is resolved inside the handler, once per event, so its lifetime follows its
        // own registration.
        eventBus.Subscribe<NewDataReadyEvent>(newDataReady => VallalinApp.Container.Resolve<NewDataReadyEventConsumer>().Accept(newDataReady));
    }

    private static void SetupCacheInvalidation()
    {
        VallalinApp.Container.Resolve<CacheInvalidationService>();
    }
    
    private static void SetupHostSubscription()
    {
        // subscribe for host updates
        VallalinApp.Container.Resolve<HostRedisSubscriptionService>();
    }

    private static async Task ResetHostSynchronizer()
    {
        await VallalinApp.Container.Resolve<IHostDistributedSynchronizer>().Reset();
    }

    private static void SetupTimeZoneCacheInvalidation()
    {
        // listening for host to timezone changes
        VallalinApp.Container.Resolve<TimeZoneCacheInvalidationService>().Run();
    }

    private static Task SetupNotificationAlertCleanup()
    {
        return VallalinApp.Container.Resolve<NotificationRuleCleanupService>().Run();
    }

    private static Task SetupFromConfigToDbSettingsWriter()
    {
        return VallalinApp.Container.Resolve<FromConfigToDbSettingsWriterService>().Run();
    }

    private static void SetupSystemLogSettingsUpdater()
    {
        // listening for system log settings changes
        VallalinApp.Container.Resolve<SystemLogSettingsUpdaterService>().Run();
    }

    private static void SetupDynamicCompensationSettingsService()
    {
        VallalinApp.Container.Resolve<DynamicCompensationSettingsService>().Run();
    }

    private static MaxSupportedDeviceCountTracker SetupDeviceCountTracking()
    {
        var deviceCountTracker = VallalinApp.Container.Resolve<MaxSupportedDeviceCountTracker>();
        deviceCountTracker.Run();
        return deviceCountTracker;
    }

    private static async Task ProduceSystemEventAboutCollectorStart()
    {
        var systemEventMessageBuilder = VallalinApp.Container.Resolve<SystemEventMessageBuilder>();
        var systemEventProcessor = VallalinApp.Container.Resolve<SystemEventProcessor>();

        var message = systemEventMessageBuilder.Build(SystemEventCode.CollectorStarted);
        // The system event is fully processed before the Redis notification below is published
        // with an empty payload.
        await systemEventProcessor.Process(
            SystemEventCode.CollectorStarted,
            message.Name,
            message.Description,
            SystemEventSeverity.Info).ConfigureAwait(false);

        var redisPubSubRepository = VallalinApp.Container.Resolve<RedisPubSubRepository>();
        redisPubSubRepository.Pub(CollectorStartedNotificationChannels.CollectorStarted, string.Empty);
    }

    // If not done, code is not included in deployment folder
    private static void KeepReferenceToDzTools()
    {
        var res = typeof(torderio.TorderioException);
        var ex = typeof(solnorio.Exceptions.SolnoRioException);
    }
}
