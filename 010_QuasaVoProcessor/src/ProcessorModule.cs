/*
 * Registers the host data processor, its timer runner and the spy service as singletons, so the
 * runner and the spy service share one HostDataProcessor instance.
 */
using Autofac;
using QuasaVo.Processor.Services;

namespace QuasaVo.Processor
{
    public class ProcessorModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<HostDataProcessor>().AsSelf().SingleInstance();
            builder.RegisterType<HostDataProcessorRunner>().AsSelf().SingleInstance();

            builder.RegisterType<HostDataProcessorSpyService>().AsSelf().SingleInstance();
        }
    }
}
