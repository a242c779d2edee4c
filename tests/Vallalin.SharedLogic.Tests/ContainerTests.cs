using Autofac;
using Autofac.Core;
using Xunit;

namespace Vallalin.SharedLogic.Tests;

[Collection(nameof(SharedLogicContainer))]
public class ContainerTests
{
    private readonly SharedLogicContainer _fixture;

    public ContainerTests(SharedLogicContainer fixture) => _fixture = fixture;

    /// <summary>
    /// Every service SharedLogicModule registers resolves from the modules the Collector loads
    /// (the Collector's Program and its tasks resolve their SharedLogic services among these),
    /// except the server certificate service: its IUserNotifier comes from the web host, which is
    /// not part of this tree.
    /// </summary>
    [Fact]
    public void EverySharedLogicServiceResolves()
    {
        var services = _fixture.Container.ComponentRegistry.Registrations
            .Where(r => r.Activator.LimitType.Assembly == typeof(SharedLogicModule).Assembly)
            .SelectMany(r => r.Services.OfType<TypedService>())
            .Select(s => s.ServiceType)
            .Where(t => t != typeof(ServerCertificate.IServerCertificateService))
            .Distinct()
            .ToList();

        Assert.True(services.Count > 100, services.Count.ToString());
        var failures = new List<string>();
        foreach (var service in services)
        {
            try { _fixture.Container.Resolve(service); }
            catch (Exception e) { failures.Add(service.Name + ": " + (e.InnerException ?? e).Message); }
        }
        Assert.True(failures.Count == 0, string.Join(Environment.NewLine, failures));
        Assert.NotNull(_fixture.Resolve<Vallalin.Common.Licensing.LicenseManager>());
    }
}
