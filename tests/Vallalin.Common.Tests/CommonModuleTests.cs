using Autofac;
using Vallalin.Common.Cryptography;
using Vallalin.Common.Logging.Loggers;
using Vallalin.Common.ProcessUtils;
using Vallalin.Common.Scripting;
using Vallalin.Common.Services.Config;
using Xunit;

namespace Vallalin.Common.Tests;

public class CommonModuleTests
{
    /// <summary>
    /// The services the Collector and Processor take from Common resolve, with the data layer's
    /// property objects beside them as in the programs.
    /// </summary>
    [Fact]
    public void CommonServicesResolve()
    {
        var builder = new ContainerBuilder();
        builder.RegisterModule(new CommonModule());
        builder.RegisterInstance(new DbProperties());
        builder.RegisterInstance(new VallalinRedisProperties());
        using var container = builder.Build();

        var encryptor = container.Resolve<IEncryptor>();
        Assert.Equal("secret", encryptor.Decrypt(encryptor.Encrypt("secret")));
        Assert.Equal("ipmitool", container.Resolve<ConfigService>().IpmiToolPath);
        Assert.NotNull(container.Resolve<IVallalinLogger>());
        Assert.Equal("ok", container.Resolve<IProcessRunnerEx>().RunProcess("echo ok").Output.Trim());
        Assert.True(container.Resolve<Func<IVallalinScriptEngine>>()().Evaluate("x > 1", new Dictionary<string, object> { ["x"] = 2 }));
    }

    /// <summary>
    /// A child that writes more to stderr than a pipe holds before it prints its output still ends.
    /// </summary>
    [Fact]
    public void ProcessRunnerReadsPastMuchStderr()
    {
        var run = Task.Run(() => new ProcessRunner().RunProcess("/bin/sh", "-c \"head -c 1000000 /dev/zero >&2; echo ok\""));

        Assert.True(run.Wait(TimeSpan.FromSeconds(30)));
        Assert.Equal("ok", run.Result.Output.Trim());
    }

    private class Ping : Vallalin.Common.Events.IEvent { }

    [Fact]
    public async Task EventBusHandlerTakenOffGetsNoMoreEvents()
    {
        var bus = new Vallalin.Common.Events.EventBus();
        var calls = 0;
        Func<Ping, Task> handler = _ => { calls++; return Task.CompletedTask; };
        bus.Subscribe(handler);
        await bus.Publish(new Ping());

        bus.Unsubscribe(handler);
        await bus.Publish(new Ping());

        Assert.Equal(1, calls);
    }
}
