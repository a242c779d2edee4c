using Autofac;
using Vallalin.Common.Cryptography;
using Vallalin.Common.Events;
using Vallalin.Common.Exceptions;
using Vallalin.Common.Logging.Loggers;
using Vallalin.Common.ProcessUtils;
using Vallalin.Common.ReportGeneration;
using Vallalin.Common.ReportGeneration.Agent;
using Vallalin.Common.ReportGeneration.Host;
using Vallalin.Common.Scripting;
using Vallalin.Common.Services;
using Vallalin.Common.Services.Config;
using Vallalin.Common.Shell;
using Vallalin.Common.Stubs;
using Vallalin.Common.Types;

namespace Vallalin.Common;

/// <summary>
/// Registers the Common services the Collector and the Processor resolve. DbProperties and
/// VallalinRedisProperties come from the data layer's module, LicenseManager from the shared
/// logic's.
/// </summary>
public class CommonModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // AsSelf registrations resolve by concrete class only. A single instance is shared by
        // every resolver for the container's life, and so across threads.
        builder.RegisterType<StubProperties>().AsSelf().SingleInstance();
        builder.RegisterType<StubService>().AsSelf().SingleInstance();
        builder.RegisterType<ShellStubsService>().AsSelf().SingleInstance();
        builder.RegisterType<ConfigService>().AsSelf().SingleInstance();
        builder.RegisterType<NetworkStorageProperties>().AsSelf().SingleInstance();
        builder.RegisterType<EventBus>().AsSelf().SingleInstance();
        builder.RegisterType<UnhandledExceptionTrapper>().AsSelf().SingleInstance();

        // Each is registered under its own interface only, so here IEncryptor resolves to
        // AesEncryptor, not to the licence or support-token encryptor.
        builder.RegisterType<AesEncryptor>().As<IEncryptor>().SingleInstance();
        builder.RegisterType<AesLicenseEncryptor>().As<ILicenseEncryptor>().SingleInstance();
        builder.RegisterType<AesSupportTokenEncryptor>().As<ISupportTokenEncryptor>().SingleInstance();
        builder.RegisterType<SupportTokenProvider>().As<ISupportTokenProvider>().SingleInstance();
        builder.RegisterType<MachineIdProvider>().As<IMachineIdProvider>().SingleInstance();

        builder.RegisterType<ProcessRunner>().As<IProcessRunner>().SingleInstance();
        // As with the encryptors, IProcessRunner resolves to ProcessRunner; ask for
        // IProcessRunnerEx to get this one.
        builder.RegisterType<ProcessRunnerEx>().As<IProcessRunnerEx>().SingleInstance();
        // A new engine per use (callers take Func<IVallalinScriptEngine>).
        builder.RegisterType<VallalinJavascriptEngine>().As<IVallalinScriptEngine>().InstancePerDependency();

        builder.RegisterType<SyslogLogger>().As<IVallalinLogger>().SingleInstance();
        builder.RegisterType<ReportGenerator>().AsSelf().SingleInstance();
        builder.RegisterType<HostReportGenerator>().AsSelf().SingleInstance();
        builder.RegisterType<AgentReportGenerator>().AsSelf().SingleInstance();
    }
}
