/*
 * Autofac module that registers HostDataReceiver and HostInfoFactory as themselves, each as a
 * single instance, so every resolve within one container gets the same object.
 */
using Autofac;
using Vallalin.Inventory.Data;
using Vallalin.Inventory.DeviceModels;
using Vallalin.Inventory.Validation;

namespace Vallalin.Inventory
{
    public class InventoryModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<HostDataReceiver>().AsSelf().SingleInstance();
            builder.RegisterType<HostInfoFactory>().AsSelf().SingleInstance();
        }
    }
}
