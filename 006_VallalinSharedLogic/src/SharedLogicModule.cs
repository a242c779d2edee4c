/*
 * Builds the shared-logic layer's Autofac registrations: domain services, protocol runners and
 * their stub counterparts, scheduling, licensing, mail, the variable cache, host validation steps,
 * warranty, system-event trackers, host settings and BMC account managers. Load runs a fixed
 * sequence of private helpers against one ContainerBuilder and then adds the Radius module. Most
 * types become container-wide singletons, so one instance is shared by every consumer until the
 * container is disposed. A few registrations keep Autofac's default per-dependency lifetime and
 * yield a new object on each resolve. Warranty settings are read from the application
 * configuration while the container is being built.
 */
using Autofac;
using Vallalin.Common.ServiceInterfaces;
using Vallalin.Common.Shell;
using Vallalin.SharedLogic.Events;
using Vallalin.Common.Licensing;
using Vallalin.SharedLogic.Licensing;
using Vallalin.SharedLogic.Polling;
using Vallalin.SharedLogic.Polling.Cache;
using Vallalin.SharedLogic.Polling.Runners;
using Vallalin.SharedLogic.Schedule;
using Vallalin.SharedLogic.Schedule.ScheduledAction;
using Vallalin.SharedLogic.Schedule.Services;
using Vallalin.SharedLogic.Services;
using Vallalin.SharedLogic.Services.Stubs;
using Vallalin.Common.Profile;
using Vallalin.Common.Profile.Cache;
using Vallalin.SharedLogic.Warranty;
using Vallalin.SharedLogic.HostValidation;
using Vallalin.SharedLogic.SystemEvent;
using Vallalin.SharedLogic.SystemEvent.Trackers;
using Vallalin.SharedLogic.Services.FirmwareUpdate;
using Vallalin.SharedLogic.Emails;
using Vallalin.SharedLogic.ServerCertificate;
using Vallalin.SharedLogic.Services.Telegram;
using Vallalin.SharedLogic.Services.HostNotification;
using Vallalin.SharedLogic.Services.HostSettings;
using Vallalin.SharedLogic.HostBmcAccount;
using Vallalin.SharedLogic.Services.SystemSettings;
using Vallalin.SharedLogic.Services.SystemLogSettings;
using Vallalin.SharedLogic.HostValidation.Steps;
using Vallalin.SharedLogic.AppVersion;
using Vallalin.SharedLogic.KVM;
using Vallalin.SharedLogic.Types;
using Vallalin.SharedLogic.Services.SubscriptionNotification;
using Vallalin.SharedLogic.Services.DeviceSettings;
using Vallalin.SharedLogic.Services.SystemEvent;

namespace Vallalin.SharedLogic
{
    /// <summary>
    /// Autofac calls Load when this module is passed to RegisterModule on a builder, so adding it
    /// registers everything below in one step.
    /// </summary>
    public class SharedLogicModule : Module
    {
        /// <summary>
        /// The helper order matters only where one service is registered more than once; Autofac
        /// then makes the last registration the default. That is why the Radius module goes last: a
        /// service it registers again would replace the default chosen here.
        /// </summary>
        protected override void Load(ContainerBuilder builder)
        {
            RegisterServices(builder);
            RegisterEvents(builder);
            RegisterRunners(builder);
            RegisterStubs(builder);
            RegisterSchedules(builder);
            RegisterLicensing(builder);
            RegisterEmails(builder);
            RegisterPooling(builder);
            RegisterHostValidation(builder);
            RegisterWarranty(builder);
            RegisterSystemEvent(builder);
            RegisterHostSettings(builder);
            RegisterHostBmcAccount(builder);
            // Nested module registration: Autofac runs RadiusModule's Load against this same
            // builder, so its types share the container and the singleton scope of everything
            // registered here.
            builder.RegisterModule<Vallalin.Radius.RadiusModule>();
        }

        private void RegisterServices(ContainerBuilder builder)
        {
            // With AsSelf and no As call, each service here can be resolved only by its concrete
            // class, not by an interface it implements. SingleInstance creates one object on first
            // resolve and reuses it. The container disposes it at shutdown if it is disposable.
            builder.RegisterType<HostService>().AsSelf().SingleInstance();
            builder.RegisterType<CoreService>().AsSelf().SingleInstance();
            builder.RegisterType<CacheInvalidationService>().AsSelf().SingleInstance();
            builder.RegisterType<CacheInvalidationInitiatorService>().AsSelf().SingleInstance();
            builder.RegisterType<HostRedisNotificationService>().AsSelf().SingleInstance();
            builder.RegisterType<HostRedisSubscriptionService>().AsSelf().SingleInstance();
            builder.RegisterType<DeviceModelService>().AsSelf().SingleInstance();
            builder.RegisterType<DeviceProfileService>().AsSelf().SingleInstance();
            builder.RegisterType<DataHistoryService>().AsSelf().SingleInstance();
            builder.RegisterType<HostConfigurationService>().AsSelf().SingleInstance();
            builder.RegisterType<SensorRangeService>().AsSelf().SingleInstance();
            // the agent (ARM) path the Processor runs
            builder.RegisterType<VariableService>().AsSelf().SingleInstance();
            builder.RegisterType<ParameterService>().AsSelf().SingleInstance();
            builder.RegisterType<StateJsonActualizationService>().AsSelf().SingleInstance();
            builder.RegisterType<StatusCalculationService>().AsSelf().SingleInstance();
            builder.RegisterType<HostSensorService>().AsSelf().SingleInstance();
            builder.RegisterType<HostEventWriteService>().AsSelf().SingleInstance();
            builder.RegisterType<HostAdditionalAttributeService>().AsSelf().SingleInstance();
            builder.RegisterType<AgentService>().AsSelf().SingleInstance();
            builder.RegisterType<AgentSettingsService>().AsSelf().SingleInstance();
            builder.RegisterType<AgentDiscoveryService>().AsSelf().SingleInstance();
            builder.RegisterType<HostBiosSettingsService>().AsSelf().SingleInstance();
            builder.RegisterType<ProfileJsonDatabaseService>().AsSelf().SingleInstance();
            builder.RegisterType<GroupService>().AsSelf().SingleInstance();
            builder.RegisterType<IoTService>().AsSelf().SingleInstance();
            builder.RegisterType<IntegrationAccountService>().AsSelf().SingleInstance();
            builder.RegisterType<HostLogService>().AsSelf().SingleInstance();
            builder.RegisterType<GroupTypeService>().AsSelf().SingleInstance();
            builder.RegisterType<CatalogService>().AsSelf().SingleInstance();
            builder.RegisterType<GroupEventService>().AsSelf().SingleInstance();
            builder.RegisterType<HostEventDurationService>().AsSelf().SingleInstance();
            builder.RegisterType<HostEventService>().AsSelf().SingleInstance();
            builder.RegisterType<JbodService>().AsSelf().SingleInstance();
            builder.RegisterType<MailService>().AsSelf().SingleInstance();
            builder.RegisterType<SmtpSettingsService>().AsSelf().SingleInstance();
            builder.RegisterType<SubscriptionRedisSubscriptionService>().AsSelf().SingleInstance();
            builder.RegisterType<SubscriptionRedisNotificationService>().AsSelf().SingleInstance();
            
            builder.RegisterType<SystemLogSettingsService>().AsSelf().SingleInstance();
            builder.RegisterType<SystemSettingsService>().AsSelf().SingleInstance();
            builder.RegisterType<SystemLogSettingsUpdaterService>().AsSelf().SingleInstance();

            builder.RegisterType<ConfigurationParameterService>().AsSelf().SingleInstance();
            // Because As replaces the default self service, FirmwareUpdateService can be resolved
            // only as IFirmwareUpdateService. A constructor that asks for the concrete class would
            // fail to resolve.
            builder.RegisterType<FirmwareUpdateService>()
                .As<IFirmwareUpdateService>()
                .SingleInstance();
            builder.RegisterType<FirmwareUpdateTaskService>().AsSelf().SingleInstance();
            builder.RegisterType<QrCodeService>().AsSelf().SingleInstance();
            builder.RegisterType<SoftwareService>().AsSelf().SingleInstance();
            builder.RegisterType<GroupLogService>().AsSelf().SingleInstance();
            builder.RegisterType<HostCommandService>().AsSelf().SingleInstance();
            builder.RegisterType<DeviceFilterService>().AsSelf().SingleInstance();
            builder.RegisterType<PingService>().AsSelf().SingleInstance();
            builder.RegisterType<AttachmentService>().AsSelf().SingleInstance();
            builder.RegisterType<AttachmentsCleanupService>().AsSelf().SingleInstance();
            builder.RegisterType<FirmwareUpdateCleanupService>().AsSelf().SingleInstance();
            builder.RegisterType<DateTimeService>().AsSelf().SingleInstance();
            builder.RegisterType<TimeZoneCacheInvalidationService>().AsSelf().SingleInstance();
            // Like the firmware update service, these two are exposed only through their
            // interfaces, so consumers must depend on INetworkStorageService or
            // IHostWarrantyService.
            builder.RegisterType<NetworkStorageService>().As<INetworkStorageService>().SingleInstance();
            builder.RegisterType<HostWarrantyService>().As<IHostWarrantyService>().SingleInstance();
            // The Services prefix picks out the interface from the Vallalin.SharedLogic.Services
            // namespace, because the imported namespaces may hold another type with the same name.
            builder.RegisterType<RadiusConfigurationService>().As<Services.IRadiusConfigurationService>().SingleInstance();
            builder.RegisterType<NotificationAlertSettingsService>().As<Services.INotificationAlertSettingsService>().SingleInstance();
            builder.RegisterType<DeviceModelParameterCleanupService>().AsSelf().SingleInstance();
            builder.RegisterType<HistoryDataCleanupService>().AsSelf().SingleInstance();
            builder.RegisterType<SystemEventSettingsService>().AsSelf().SingleInstance();
            builder.RegisterType<TelegramService>().AsSelf().SingleInstance();
            builder.RegisterType<TelegramBotSettingsService>().AsSelf().SingleInstance();
            builder.RegisterType<HostEventCleanupService>().AsSelf().SingleInstance();
            builder.RegisterType<SensorRangeCleanupService>().AsSelf().SingleInstance();
            builder.RegisterType<IdMapCleanupService>().AsSelf().SingleInstance();
            // This has no SingleInstance, so it keeps the per-dependency lifetime. Each resolve,
            // and each constructor that takes it, gets a separate ServerCertificateService.
            builder.RegisterType<ServerCertificateService>().As<IServerCertificateService>();
            builder.RegisterType<DeviceSettingsStorageSettingsService>().AsSelf().SingleInstance();
            builder.RegisterType<HostSettingsService>().AsSelf().SingleInstance();
            builder.RegisterType<HostSettingsCleanupService>().AsSelf().SingleInstance();
            builder.RegisterType<HostCleanupService>().AsSelf().SingleInstance();
            // One shared instance serves both interfaces. Resolving IVallalinVersionProvider and
            // IVallalinVersionChecker returns the same object.
            builder.RegisterType<VallalinVersionProvider>().As<IVallalinVersionProvider>().As<IVallalinVersionChecker>().SingleInstance();
            builder.RegisterType<HostConfigurationCleanupService>().AsSelf().SingleInstance();
            builder.RegisterType<SystemInfoService>().AsSelf().SingleInstance();
            builder.RegisterType<DynamicCompensationSettingsService>().AsSelf().SingleInstance();
            builder.RegisterType<HostBmcNetworkParametersService>().AsSelf().SingleInstance();
            builder.RegisterType<LogsArchiveService>().AsSelf().SingleInstance();
            builder.RegisterType<HostReportService>().AsSelf().SingleInstance();
            builder.RegisterType<PrepareSystemService>().AsSelf().SingleInstance();
            builder.RegisterType<KvmService>().AsSelf().SingleInstance();
            builder.RegisterType<DpkgCleanupService>().AsSelf().SingleInstance();
            builder.RegisterType<VersionUpdateStateActualizationService>().AsSelf().SingleInstance();
        }

        private void RegisterRunners(ContainerBuilder builder)
        {
            // Each runner is reachable only through its interface, and one shared instance serves
            // every consumer. Another implementation can take over a protocol by registering a
            // different type for the same interface later in the build.
            builder.RegisterType<IpmiClient>().As<IIpmiClient>().SingleInstance();
            builder.RegisterType<SnmpRunner>().As<ISnmpRunner>().SingleInstance();
            builder.RegisterType<RestRunner>().As<IRestRunner>().SingleInstance();
            builder.RegisterType<RedfishRunner>().As<IRedfishRunner>().SingleInstance();
            builder.RegisterType<MellanoxXmlRunner>().As<IMellanoxXmlRunner>().SingleInstance();
            builder.RegisterType<MellanoxJsonRunner>().As<IMellanoxJsonRunner>().SingleInstance();
            builder.RegisterType<NetAppRunner>().As<INetAppRunner>().SingleInstance();
            builder.RegisterType<NetAppFasRunner>().As<INetAppFasRunner>().SingleInstance();
            builder.RegisterType<ShellRunnerEx>().As<IShellRunnerEx>().SingleInstance();
            builder.RegisterType<ShellRunner>().As<IShellRunner>().SingleInstance();
            builder.RegisterType<RaidixRunner>().As<IRaidixRunner>().SingleInstance();
        }

        private void RegisterStubs(ContainerBuilder builder)
        {
            // The stub services are registered by concrete class and do not replace the runner
            // interfaces above. Code resolving ISnmpRunner still gets SnmpRunner; a stub is used
            // only where its own class is requested.
            builder.RegisterType<PingStubsService>().AsSelf().SingleInstance();
            builder.RegisterType<SnmpStubService>().AsSelf().SingleInstance();
            builder.RegisterType<RestStubService>().AsSelf().SingleInstance();
            builder.RegisterType<RedfishStubService>().AsSelf().SingleInstance();
            builder.RegisterType<MellanoxXmlStubService>().AsSelf().SingleInstance();
            builder.RegisterType<MellanoxJsonStubService>().AsSelf().SingleInstance();
            builder.RegisterType<NetAppStubsService>().AsSelf().SingleInstance();
            builder.RegisterType<NetAppFasStubService>().AsSelf().SingleInstance();
            builder.RegisterType<RaidixStubService>().AsSelf().SingleInstance();
        }

        private static void RegisterSchedules(ContainerBuilder builder)
        {
            builder.RegisterType<ScheduleService>().AsSelf().SingleInstance();
            builder.RegisterType<ScheduleEventService>().AsSelf().SingleInstance();
            builder.RegisterType<ScheduleLogService>().AsSelf().SingleInstance();
            builder.RegisterType<SchedulesEngine>().AsSelf().SingleInstance();
            builder.RegisterType<ScheduleLogger>().AsSelf().SingleInstance();
            builder.RegisterType<ScheduleHostLogger>().AsSelf().SingleInstance();
            builder.RegisterType<ScheduledActionFactory>().AsSelf().SingleInstance();
        }

        private void RegisterEvents(ContainerBuilder builder)
        {
            // This has no SingleInstance, so every resolve builds a fresh consumer. State held in
            // its fields does not carry over between resolves.
            builder.RegisterType<NewDataReadyEventConsumer>().AsSelf();
        }

        private static void RegisterLicensing(ContainerBuilder builder)
        {
            builder.RegisterType<LicenseService>().AsSelf().SingleInstance();
            builder.RegisterType<LicenseEngine>().AsSelf().SingleInstance();
            builder.RegisterType<MaxSupportedDeviceCountTracker>().AsSelf().SingleInstance();
            builder.RegisterType<LicenseManager>().AsSelf().SingleInstance();
            builder.RegisterType<LicenseAgentService>().AsSelf().SingleInstance();
        }

        private void RegisterEmails(ContainerBuilder builder)
        {
            builder.RegisterType<MailEngine>().AsSelf().SingleInstance();
        }

        private void RegisterPooling(ContainerBuilder builder)
        {
            // One registration with two services: resolving DeviceModelDataCollector or
            // IValueCollector returns the same shared object, so state it holds is seen through
            // both.
            builder.RegisterType<DeviceModelDataCollector>()
                .AsSelf()
                .As<IValueCollector>()
                .SingleInstance();

            // A single VariableCache instance backs every IVariableCache consumer. Values stored
            // through one consumer are visible to all others for the container's lifetime.
            builder.RegisterType<VariableCache>().As<IVariableCache>().SingleInstance();
        }

        private void RegisterHostValidation(ContainerBuilder builder)
        {
            // The host validation service is exposed only through its interface and shared. The
            // step factory is a shared singleton resolved by its concrete class.
            builder.RegisterType<HostValidationService>().As<IHostValidationService>().SingleInstance();
            builder.RegisterType<ValidationStepsFactory>().AsSelf().SingleInstance();
            // The six steps share the IValidationStep service with the per-dependency lifetime.
            // Resolving IEnumerable<IValidationStep> gives one new instance of each, in the order
            // of these lines, so moving a line changes enumeration order. Resolving a single
            // IValidationStep returns only RackCheckValidationStep, the last one registered.
            builder.RegisterType<PingValidationStep>().As<IValidationStep>();
            builder.RegisterType<IpUniqueValidationStep>().As<IValidationStep>();
            builder.RegisterType<DataCollectValidationStep>().As<IValidationStep>();
            builder.RegisterType<ModelCheckValidationStep>().As<IValidationStep>();
            builder.RegisterType<ProfileCheckValidationStep>().As<IValidationStep>();
            builder.RegisterType<RackCheckValidationStep>().As<IValidationStep>();
            // With no As or SingleInstance call, this registers StorageESeriesInitializer by its
            // own class with the per-dependency lifetime, so each resolve creates a new instance.
            builder.RegisterType<StorageESeriesInitializer>();
        }

        private void RegisterWarranty(ContainerBuilder builder)
        {
            // Both settings are read once, while Load runs. The AppSettings indexer returns null
            // for a key that is absent from the configuration file. Later edits to the file are
            // not seen by this container.
            var warrantyBaseUrlValue = System.Configuration.ConfigurationManager.AppSettings["WIBSAddress"];
            var warrantyPlanIdsValue = System.Configuration.ConfigurationManager.AppSettings["CallHomeWarrantyPlanIds"];
            // RegisterInstance takes an object that already exists, so Parse runs now, during
            // container setup, rather than on first resolve. An exception it throws surfaces while
            // the container is being configured.
            builder.RegisterInstance(WarrantyConfiguration.Parse(warrantyBaseUrlValue, warrantyPlanIdsValue, null))
                .As<IWarrantyConfiguration>()
                .SingleInstance();

            builder.RegisterType<HostWarrantySynchronizer>()
                .As<IHostWarrantySynchronizer>()
                .SingleInstance();
            
            // With no As call, WarrantySettingsService is available only by its concrete class, as
            // one shared instance.
            builder.RegisterType<WarrantySettingsService>()
                .SingleInstance();

            builder.RegisterType<HostWarrantySynchronizationService>().AsSelf().SingleInstance();
        }

        private void RegisterSystemEvent(ContainerBuilder builder)
        {
            // MailService is assigned by property after construction, not through the constructor.
            // SystemEventProcessor must therefore not use it inside its constructor, where it is
            // still unset. As a singleton, the processor is activated once, so the assignment
            // happens once. It receives the shared MailService registered among the services.
            builder.RegisterType<SystemEventProcessor>()
                .SingleInstance()
                .OnActivated(args => args.Instance.MailService = args.Context.Resolve<MailService>()); 
            // Each tracker is a concrete-class singleton, so all consumers of a given tracker
            // share one instance and whatever it accumulates.
            builder.RegisterType<SmtpConnectivityTracker>().SingleInstance();
            builder.RegisterType<EmailFailureTracker>().SingleInstance();
            builder.RegisterType<TelegramConnectivityTracker>().SingleInstance();
            builder.RegisterType<DiskSpaceTracker>().SingleInstance();
            builder.RegisterType<TelegramFailureTracker>().SingleInstance();
        }

        private void RegisterHostSettings(ContainerBuilder builder)
        {
            // One shared HostSettingsRepository is resolvable only by its concrete class.
            builder.RegisterType<HostSettingsRepository>().SingleInstance();
        }

        private void RegisterHostBmcAccount(ContainerBuilder builder)
        {
            builder.RegisterType<HostBmcAccountService>().AsSelf().SingleInstance();
            // The factory is reached only through IHostBmcAccountManagerFactory.
            builder.RegisterType<HostBmcAccountManagerFactory>()
                .As<IHostBmcAccountManagerFactory>()
                .SingleInstance();

            // Both managers are registered by concrete class only, as singletons. Anything that
            // needs one, the factory included, must request the concrete type and gets the shared
            // instance.
            builder.RegisterType<HostBmcIpmiAccountManager>().AsSelf().SingleInstance();
            builder.RegisterType<HostBmcRedfishAccountManager>().AsSelf().SingleInstance();
        }
    }
}
