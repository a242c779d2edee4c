/*
 * Registers the data-access layer with an Autofac container: database settings, the PostgreSQL
 * context and repositories, Redis settings and Redis-backed services, an in-memory cache, a
 * migrator, the OBAC access-control module and text-template builders. Load calls the helper
 * methods one after another and then adds MaxIdProvider. The settings objects are built once, from
 * environment variables or app settings, while Load runs; the lambda registrations run only when
 * the container resolves them. Nearly every component is a singleton shared by all consumers. Many
 * entities get a plain repository exposed by its concrete type plus a cached wrapper exposed by
 * its interface and by IRepositoryCached.
 */
using Autofac;


namespace Vallalin.Dal;

/// <summary>
/// Autofac calls Load when this module is passed to RegisterModule on a container builder, so
/// nothing here runs until the container is being configured.
/// </summary>
public class DalModule : Module
{
    /// <summary>
    /// Call order matters only where the same service type is registered more than once, because
    /// Autofac resolves a single instance from the last such registration. Dependencies between
    /// components are matched at resolve time, so a registration may refer to a type that a later
    /// helper registers.
    /// </summary>
    protected override void Load(ContainerBuilder builder)
    {
        RegisterDatabase(builder);
        RegisterRedis(builder);
        RegisterCache(builder);
        RegisterDbMigration(builder);
        RegisterObac(builder);
        RegisterTextTemplates(builder);

        // MaxIdProvider is registered as its concrete type only, so consumers must ask for that
        // type by name.
        builder.RegisterType<Vallalin.Dal.DB.Ids.MaxIdProvider>().AsSelf().SingleInstance();
    }

    private void RegisterDatabase(ContainerBuilder builder)
    {
        builder.RegisterInstance(new Vallalin.Common.Services.Config.DbProperties()
        {
            PgHost = System.Environment.GetEnvironmentVariable("PG_HOST") ?? "127.0.0.1",
            PgDatabse = "raltevex",
            PgPort = System.Environment.GetEnvironmentVariable("PG_PORT") == null ? 5432 : int.Parse(System.Environment.GetEnvironmentVariable("PG_PORT")!),
            PgUser = "django",
            PgPassword = "<PG_PASSWORD>",
            MaxConnectionPoolSize = Vallalin.Dal.DB.DbConfig.MaxConnectionPoolSize,
            Timeout = Vallalin.Dal.DB.DbConfig.TimeOut
        }).AsSelf().SingleInstance();

        // SingleInstance means one DbContext object is handed to every component that resolves it
        // for the container's lifetime.
        builder.RegisterType<Vallalin.Dal.DB.DbContext>().AsSelf().SingleInstance();

        // Registering the plain repository AsSelf makes it resolvable by its concrete type, while
        // callers that ask for IHostRepository receive the cached type registered next.
        builder.RegisterType<Vallalin.Dal.Repositories.Host.HostRepository>().AsSelf().SingleInstance();
        // One registration with several service types shares one singleton, so IHostRepository,
        // IRepositoryCached and the concrete HostRepositoryCached all yield the same object.
        builder.RegisterType<Vallalin.Dal.Repositories.Host.HostRepositoryCached>().As<Vallalin.Dal.Repositories.IRepositoryCached>().As<Vallalin.Dal.Repositories.Host.IHostRepository>().AsSelf().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.HostConfiguration.HostConfigurationRepository>().AsSelf().SingleInstance();
        builder.RegisterType<Vallalin.Dal.Repositories.HostConfiguration.HostConfigurationRepositoryCached>().As<Vallalin.Dal.Repositories.HostConfiguration.IHostConfigurationRepository>().As<Vallalin.Dal.Repositories.IRepositoryCached>().AsSelf().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.DeviceModelAttribute.DeviceModelAttributeRepository>().AsSelf().SingleInstance();
        // From here on the cached types have no AsSelf, so they can be resolved only through their
        // interface or through IRepositoryCached, not by concrete type. Resolving IEnumerable of
        // IRepositoryCached returns every cached wrapper registered in this method.
        builder.RegisterType<Vallalin.Dal.Repositories.DeviceModelAttribute.DeviceModelAttributeRepositoryCached>().As<Vallalin.Dal.Repositories.IRepositoryCached>().As<Vallalin.Dal.Repositories.DeviceModelAttribute.IDeviceModelAttributeRepository>().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.DeviceModel.DeviceModelRepository>().AsSelf().SingleInstance();
        builder.RegisterType<Vallalin.Dal.Repositories.DeviceModel.DeviceModelRepositoryCached>().As<Vallalin.Dal.Repositories.IRepositoryCached>().As<Vallalin.Dal.Repositories.DeviceModel.IDeviceModelRepository>().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.DeviceProfile.DeviceProfileRepository>().AsSelf().SingleInstance();
        builder.RegisterType<Vallalin.Dal.Repositories.DeviceProfile.DeviceProfileRepositoryCached>().As<Vallalin.Dal.Repositories.IRepositoryCached>().As<Vallalin.Dal.Repositories.DeviceProfile.IDeviceProfileRepository>().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.SensorRange.SensorRangeRepository>().AsSelf().SingleInstance();
        builder.RegisterType<Vallalin.Dal.Repositories.SensorRange.SensorRangeRepositoryCached>().As<Vallalin.Dal.Repositories.IRepositoryCached>().As<Vallalin.Dal.Repositories.SensorRange.ISensorRangeRepository>().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.HostAttribute.HostAttributeRepository>().AsSelf().SingleInstance();
        builder.RegisterType<Vallalin.Dal.Repositories.HostAttribute.HostAttributeRepositoryCached>().As<Vallalin.Dal.Repositories.IRepositoryCached>().As<Vallalin.Dal.Repositories.HostAttribute.IHostAttributeRepository>().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.DeviceModelImage.DeviceModelImageRepository>().AsSelf().SingleInstance();
        builder.RegisterType<Vallalin.Dal.Repositories.DeviceModelImage.DeviceModelImageRepositoryCached>().As<Vallalin.Dal.Repositories.IRepositoryCached>().As<Vallalin.Dal.Repositories.DeviceModelImage.IDeviceModelImageRepository>().SingleInstance();

        // The event read and write repositories are separate singletons registered by concrete
        // type only, with no interface and no cached wrapper.
        builder.RegisterType<Vallalin.Dal.Repositories.HostEvent.HostEventRepository>().AsSelf().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.HostEvent.HostEventWriteRepository>().AsSelf().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.HostData.HostDataRepository>().AsSelf().SingleInstance();

        // Registered only as ILicenseAgentRepository, so asking the container for the concrete
        // LicenseAgentRepository type fails.
        builder.RegisterType<Vallalin.Dal.Repositories.LicenseAgentEntity.LicenseAgentRepository>().As<Vallalin.Dal.Repositories.LicenseAgentEntity.ILicenseAgentRepository>().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.Variable.VariableRepository>().AsSelf().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.Parameter.ParameterRepository>().AsSelf().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.HostSensor.HostSensorRepository>().AsSelf().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.HostAdditionalAttribute.HostAdditionalAttributeRepository>().AsSelf().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.DeviceModelParameter.DeviceModelParameterRepository>().AsSelf().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.DataHistory.DataHistoryRepository>().AsSelf().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.Schedule.ScheduleRepository>().AsSelf().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.ScheduleEvent.ScheduleEventRepository>().AsSelf().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.Group.GroupRepository>().AsSelf().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.JsonEncryption.JsonEncryptionRepository>().AsSelf().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.IntegrationAccount.IntegrationAccountRepository>().AsSelf().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.PasswordEncryption.HostManagementPasswordEncryptionRepository>().AsSelf().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.Domain.DomainRepository>().AsSelf().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.Domain.DomainGroupRepository>().AsSelf().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.GroupNote.GroupNoteRepository>().AsSelf().SingleInstance();

        // The migration repositories in this block are plain concrete-type singletons with no
        // interface mapping.
        builder.RegisterType<Vallalin.Dal.Repositories.LegacyUserMigration.LegacyUserRepository>().AsSelf().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.LegacyUserMigration.LegacyUserMigrationRepository>().AsSelf().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.LegacyUserMigration.GroupNoteMigrationRepository>().AsSelf().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.AppUser.AppUserRepository>().AsSelf().SingleInstance();
        
        builder.RegisterType<Vallalin.Dal.Repositories.Subscription.SubscriptionRepository>().AsSelf().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.LegacyUserMigration.SubscriptionMigrationRepository>().AsSelf().SingleInstance();
        
        builder.RegisterType<Vallalin.Dal.Repositories.TelegramMessage.TelegramMessageRepository>().AsSelf().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.LegacyUserMigration.TelegramMigrationRepository>().AsSelf().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.GroupType.GroupTypeRepository>().AsSelf().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.Catalog.CatalogRepository>().AsSelf().SingleInstance();
        // Catalog follows the same pairing: the concrete repository by its own type, and the
        // cached wrapper under ICatalogRepository and IRepositoryCached.
        builder.RegisterType<Vallalin.Dal.Repositories.Catalog.CatalogRepositoryCached>().As<Vallalin.Dal.Repositories.IRepositoryCached>().As<Vallalin.Dal.Repositories.Catalog.ICatalogRepository>().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.PermissionMigration.PermissionMigrationRepository>().AsSelf().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.HostOwnerMigration.HostOwnerMigrationRepository>().AsSelf().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.Settings.SettingsRepository>().AsSelf().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.EmailMessage.EmailMessageRepository>().AsSelf().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.SuperUserPasswordChanged.SuperUserPasswordChangedRepository>().AsSelf().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.LegacySubscriptionMigration.LegacySubscriptionRepository>().AsSelf().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.LegacySubscriptionMigration.LegacySubscriptionMigrationRepository>().AsSelf().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.UserPhoneNumberUpdatedRepository.UserPhoneNumberUpdatedRepository>().AsSelf().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.FirmwareUpdateTask.FirmwareUpdateTaskRepository>().AsSelf().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.EntityType.EntityTypeRepository>().AsSelf().SingleInstance();
        builder.RegisterType<Vallalin.Dal.Repositories.EntityType.EntityTypeRepositoryCached>().As<Vallalin.Dal.Repositories.IRepositoryCached>().As<Vallalin.Dal.Repositories.EntityType.IEntityTypeRepository>().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.IdMap.IdMapRepository>().AsSelf().SingleInstance();
        builder.RegisterType<Vallalin.Dal.Repositories.IdMap.IdMapRepositoryCached>().As<Vallalin.Dal.Repositories.IRepositoryCached>().As<Vallalin.Dal.Repositories.IdMap.IIdMapRepository>().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.Attachments.AttachmentRepository>().AsSelf().SingleInstance();
        builder.RegisterType<Vallalin.Dal.Repositories.Attachments.AttachmentRepositoryCached>().As<Vallalin.Dal.Repositories.IRepositoryCached>().As<Vallalin.Dal.Repositories.Attachments.IAttachmentRepository>().SingleInstance();

        // Like Warranty further down, NetworkStorage has a single interface-only registration and
        // no cached wrapper.
        builder.RegisterType<Vallalin.Dal.Repositories.NetworkStorage.NetworkStorageRepository>().As<Vallalin.Dal.Repositories.NetworkStorage.INetworkStorageRepository>().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.NotificationAlert.NotificationAlertRepository>().AsSelf().SingleInstance();
        builder.RegisterType<Vallalin.Dal.Repositories.NotificationAlert.NotificationAlertRepositoryCached>().As<Vallalin.Dal.Repositories.IRepositoryCached>().As<Vallalin.Dal.Repositories.NotificationAlert.INotificationAlertRepository>().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.Warranty.WarrantyRepository>().As<Vallalin.Dal.Repositories.Warranty.IWarrantyRepository>().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.SystemEvent.SystemEventRepository>().AsSelf().SingleInstance();
        builder.RegisterType<Vallalin.Dal.Repositories.SystemEvent.SystemEventRepositoryCached>().As<Vallalin.Dal.Repositories.IRepositoryCached>().As<Vallalin.Dal.Repositories.SystemEvent.ISystemEventRepository>().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.HostSettingsTask.HostSettingsTaskRepository>().AsSelf().SingleInstance();
        
        builder.RegisterType<Vallalin.Dal.Repositories.AppVersion.AppVersionRepository>().AsSelf().SingleInstance();
        builder.RegisterType<Vallalin.Dal.Repositories.AppVersion.AppVersionRepositoryCached>().As<Vallalin.Dal.Repositories.IRepositoryCached>().As<Vallalin.Dal.Repositories.AppVersion.IAppVersionRepository>().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.License.LicenseRepository>().AsSelf().SingleInstance();
        builder.RegisterType<Vallalin.Dal.Repositories.License.LicenseRepositoryCached>().As<Vallalin.Dal.Repositories.IRepositoryCached>().As<Vallalin.Dal.Repositories.License.ILicenseRepository>().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Repositories.PrepareSystem.PrepareSystemRepository>().AsSelf().SingleInstance();
            
        // VersionUpdateRepository is the last registration in this method. The last cached type
        // added as IRepositoryCached here is LicenseRepositoryCached, which is what a single,
        // non-enumerable resolve of IRepositoryCached returns.
        builder.RegisterType<Vallalin.Dal.Repositories.VersionUpdate.VersionUpdateRepository>().AsSelf().SingleInstance();
    }

    /// <summary>
    /// Registers the Redis settings first, then the context and the Redis-based services.
    /// </summary>
    private void RegisterRedis(ContainerBuilder builder)
    {
        // The host is taken from the REDIS_HOST environment variable, then the RedisHost app
        // setting, then localhost. The expiry comes from the RedisExpireInSeconds app setting, in
        // seconds, converted to milliseconds: "60" gives 60000, and an absent key gives 300 × 1000
        // = 300000. A value above 2147483 seconds no longer fits in an int after the
        // multiplication, and a non-numeric value throws during setup.
        builder.RegisterInstance(new Vallalin.Common.Services.Config.VallalinRedisProperties()
        {
            Host = System.Environment.GetEnvironmentVariable("REDIS_HOST")
                   ?? System.Configuration.ConfigurationManager.AppSettings["RedisHost"]
                   ?? "localhost",
            ExpireInMs = (System.Configuration.ConfigurationManager.AppSettings["RedisExpireInSeconds"] != null ? int.Parse(System.Configuration.ConfigurationManager.AppSettings["RedisExpireInSeconds"]!) : 300) * 1000
        }).AsSelf().SingleInstance();

        // The Redis context is a singleton built from the VallalinRedisProperties instance above.
        builder.RegisterType<Vallalin.Dal.Redis.VallalinRedisContext>().AsSelf().SingleInstance();

        // Both synchronizers are exposed only through their interfaces, so consumers must depend
        // on IDistributedSynchronizer or IHostDistributedSynchronizer.
        builder.RegisterType<Vallalin.Dal.Synchronization.DistributedSynchronizer>().As<Vallalin.Dal.Synchronization.IDistributedSynchronizer>().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Synchronization.Host.HostDistributedSynchronizer>().As<Vallalin.Dal.Synchronization.Host.IHostDistributedSynchronizer>().SingleInstance();

        // These Redis repositories are concrete-type singletons with no interface.
        builder.RegisterType<Vallalin.Dal.Redis.Repositories.StateJsonRedisRepository>().AsSelf().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Redis.Repositories.HostStatusRepository>().AsSelf().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Redis.Repositories.RedisPubSubRepository>().AsSelf().SingleInstance();

        builder.RegisterType<Vallalin.Dal.Redis.Repositories.CollectorStubModeRepository>().AsSelf().SingleInstance();
    }

    /// <summary>
    /// Adds the in-process cache service and the memory-backed inventory repository.
    /// </summary>
    private void RegisterCache(ContainerBuilder builder)
    {
        // This registration has no SingleInstance, so Autofac's default lifetime applies. Each
        // resolution runs the lambda again and builds a new CachingService over a new MemoryCache,
        // so two components that resolve IAppCache separately do not see each other's entries.
        builder.Register(context =>
                new LazyCache.CachingService(
                    new LazyCache.Providers.MemoryCacheProvider(new Microsoft.Extensions.Caching.Memory.MemoryCache(
                        new Microsoft.Extensions.Caching.Memory.MemoryCacheOptions()))))
            .As<LazyCache.IAppCache>();

        // InventoryRepository is a single shared instance, so any state it keeps lasts for the
        // container's lifetime.
        builder.RegisterType<Vallalin.Dal.Memory.Repositories.InventoryRepository>().AsSelf().SingleInstance();
    }

    /// <summary>
    /// DbMigrator is registered as a singleton by concrete type, so it must be resolved and invoked
    /// explicitly by whatever runs migrations.
    /// </summary>
    private void RegisterDbMigration(ContainerBuilder builder)
    {
        builder.RegisterType<Vallalin.Dal.DbMigration.DbMigrator>().AsSelf().SingleInstance();
    }

    /// <summary>
    /// Adds the OBAC module and the two OBAC configuration objects it is paired with here.
    /// </summary>
    private void RegisterObac(ContainerBuilder builder)
    {
        // RegisterModule nests the OBAC module's own Load into this container build, so its
        // registrations join this builder's.
        builder.RegisterModule(new Selrelio.OBAC.EFCore.PgSql.Autofac.PgSqlObacModule(false));

        // The lambda runs on the first resolve of IObacConfiguration, calls LoadConfiguration
        // once, and keeps that result for later requests. It needs an IObacService registration in
        // the container, and resolving fails without one.
        builder.Register(c => c.Resolve<Selrelio.OBAC.Core.IObacService>().LoadConfiguration()).As<Selrelio.OBAC.Core.Config.IObacConfiguration>().SingleInstance();

        // ObacConfig has no SingleInstance, so each resolve builds a new object. Its store
        // connection string comes from the same DbProperties singleton registered in
        // RegisterDatabase, so OBAC uses the same PostgreSQL settings.
        builder.Register<Selrelio.OBAC.Core.Settings.ObacConfig>((c) => new Selrelio.OBAC.Core.Settings.ObacConfig()
        {
            Configuration = new Selrelio.OBAC.Core.Settings.ObacConfiguration
            {
                Store = new Selrelio.OBAC.Core.Settings.ObacStoreTypeConfiguration
                {
                    Connection = c.Resolve<Vallalin.Common.Services.Config.DbProperties>().ToConnectionString()
                }
            }
        });
    }
    
    
    /// <summary>
    /// Host events and system events each get a template repository and a message builder, all as
    /// concrete-type singletons.
    /// </summary>
    private void RegisterTextTemplates(ContainerBuilder builder)
    {
        // The template repository and the message builder for host events are separate singletons,
        // each resolved by its concrete type.
        builder.RegisterType<Vallalin.Dal.TextTemplates.HostEvents.HostEventsTemplateRepository>().AsSelf().SingleInstance();
        builder.RegisterType<Vallalin.Dal.TextTemplates.HostEvents.HostEventMessageBuilder>().AsSelf().SingleInstance();
        
        builder.RegisterType<Vallalin.Dal.TextTemplates.SystemEvents.SystemEventTemplateRepository>().AsSelf().SingleInstance();
        builder.RegisterType<Vallalin.Dal.TextTemplates.SystemEvents.SystemEventMessageBuilder>().AsSelf().SingleInstance();
    }
}
