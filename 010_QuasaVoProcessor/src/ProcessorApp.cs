/*
 * Builds one application-wide Autofac container in the static constructor, from the common, data
 * access, shared logic and processor modules. The container is exposed through the static
 * Container property.
 */
using Autofac;
using Vallalin.Common;
using Vallalin.Dal;
using Vallalin.SharedLogic;

namespace QuasaVo.Processor
{
    internal class ProcessorApp
    {
        static ProcessorApp()
        {
            var builder = new ContainerBuilder();

            builder.RegisterModule(new CommonModule());
            builder.RegisterModule(new DalModule());
            builder.RegisterModule(new SharedLogicModule());
            builder.RegisterModule(new ProcessorModule());
            Container = builder.Build();
        }

        public static IContainer Container { get; }
    }
}
