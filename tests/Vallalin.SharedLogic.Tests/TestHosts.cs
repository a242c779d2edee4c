using Vallalin.Common.Stubs;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Repositories.DeviceModel;
using Vallalin.Dal.Repositories.Host;

namespace Vallalin.SharedLogic.Tests;

/// <summary>
/// A monitored host of the imported model and profile (setup changes it before it is saved), and a run against stand-ins (stub replay off).
/// </summary>
public static class TestHosts
{
    public static async Task<HostEntity> AddHost(this SharedLogicContainer fixture, Action<HostEntity> setup = null)
    {
        var (modelId, profileId, hostType) = await fixture.ImportModel();
        var host = new HostEntity
        {
            IpAddress = "127.0.0.1",
            Name = "host-" + Guid.NewGuid().ToString("N")[..8],
            DeviceMode = DeviceModes.MONITORING,
            Model = await fixture.Resolve<DeviceModelRepository>().FindOne(modelId),
            HostType = hostType,
            ProfileId = profileId,
            Guid = Guid.NewGuid(),
        };
        setup?.Invoke(host);
        await fixture.Resolve<HostRepository>().Save(host);
        return host;
    }

    public static async Task Live(this SharedLogicContainer fixture, Func<Task> run)
    {
        var stubs = fixture.Resolve<StubProperties>();
        stubs.Mode = StubMode.Disabled;
        try { await run(); }
        finally { stubs.Mode = StubMode.Read; }
    }
}
