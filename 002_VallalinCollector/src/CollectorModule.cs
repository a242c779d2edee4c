/*
 * Registers the collector's own types with an Autofac container: the task scheduler and semaphore,
 * notification-rule types, the polling types and two services. Types marked SingleInstance share
 * one instance across the container, and the rest get a new instance on each resolve, which is
 * Autofac's default.
 */
using Autofac;
using Vallalin.Collector.NotificationRule;
using Vallalin.Collector.Polling;
using Vallalin.Collector.Services;

namespace Vallalin.Collector;

public class CollectorModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        RegisterServices(builder);
        RegisterCollectors(builder);

        builder.RegisterType<CollectorTaskScheduler>();
        builder.RegisterType<CollectorTaskSemaphore>();

        builder.RegisterType<NotificationRuleManager>()
            .AsSelf()
            .SingleInstance();

        builder.RegisterType<NotificationRuleCleanupService>()
           .AsSelf()
           .SingleInstance();
    }
    
    private void RegisterCollectors(ContainerBuilder builder)
    {
        builder.RegisterType<CollectorMonitor>()
            .AsSelf()
            .SingleInstance();

        // Exposed only as ICollector, so resolving it by its concrete type fails and consumers
        // must ask for the interface.
        builder.RegisterType<Polling.Collector>()
            .As<ICollector>();

        builder.RegisterType<CollectorsAggregator>()
            .AsSelf();
    }

    private void RegisterServices(ContainerBuilder builder)
    {
        builder.RegisterType<InventoryService>()
            .AsSelf()
            .SingleInstance();

        builder.RegisterType<FromConfigToDbSettingsWriterService>()
            .AsSelf()
            .SingleInstance();
    }
}
