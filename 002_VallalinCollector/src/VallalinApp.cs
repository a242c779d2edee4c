/*
 * Builds the application's Autofac container once, in a static constructor that runs on first
 * access to Container, combining the collector, data, inventory, common and shared-logic modules.
 */
using Autofac;
using Vallalin.Common;
using Vallalin.Dal;
using Vallalin.Inventory;
using Vallalin.SharedLogic;

namespace Vallalin.Collector;

internal class VallalinApp
{
    public static IContainer Container { get; }

    static VallalinApp()
    {
        var builder = new ContainerBuilder();

        builder.RegisterModule(new CollectorModule());
        builder.RegisterModule(new DalModule());
        builder.RegisterModule(new InventoryModule());
        builder.RegisterModule(new CommonModule());
        builder.RegisterModule(new SharedLogicModule());

        Container = builder.Build();
    }
}
