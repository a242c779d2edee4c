/*
 * Console entry point. It configures log4net from ./log4net.config, starts the Redis subscription
 * service and the timer runner, records a start-monitoring event, then keeps the process alive.
 * Every service comes from ProcessorApp.Container, which is built on first access.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Vallalin.SharedLogic.Services;
using log4net;
using log4net.Config;
using QuasaVo.Processor.Services;

namespace QuasaVo.Processor
{
    public class Program
    {
        public static async Task Main()
        {
            SetupLogging();

            RunServices();

            var hostDataProcessorRunner = ProcessorApp.Container.Resolve<HostDataProcessorRunner>();
            hostDataProcessorRunner.Run();

            await LogStartMonitoring();

            // Nothing ends this loop, so Main never returns. The main thread only sleeps in hourly
            // blocks while the timer and subscription handlers do the work.
            while (true)
            {
                Thread.Sleep(TimeSpan.FromHours(1));
            }
            // ReSharper disable once FunctionNeverReturns
        }

        private static void SetupLogging()
        {
            var repository = LogManager.GetRepository(Assembly.GetEntryAssembly());
            XmlConfigurator.Configure(repository, new FileInfo("./log4net.config"));
        }

        private static Task LogStartMonitoring()
        {
            var hostWriteService = ProcessorApp.Container.Resolve<HostEventWriteService>();
            return hostWriteService.LogStartMonitoring();
        }

        private static void RunServices()
        {
            ProcessorApp.Container.Resolve<HostDataProcessorSpyService>().Run();
        }
    }
}
