using Autofac;
using QuasaVo.Processor;
using Vallalin.Common.Enums;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Redis;
using Vallalin.Dal.Redis.Repositories;
using Vallalin.Dal.Repositories.Host;
using Vallalin.Dal.Repositories.HostData;
using Vallalin.SharedLogic.Services;
using Xunit;

namespace Vallalin.SharedLogic.Tests;

/// <summary>
/// The agent path's reference configuration: the first upload of an inventory value makes it the
/// reference, a later different value is a Warning deviation, and accepting the current
/// configuration makes it the reference again and tells the Processor (HostReferenceConfigurationUpdated).
/// </summary>
[Collection(nameof(SharedLogicContainer))]
public class ReferenceConfigurationTests
{
    private readonly SharedLogicContainer _fixture;

    public ReferenceConfigurationTests(SharedLogicContainer fixture) => _fixture = fixture;

    /// <summary>
    /// An upload with one inventory metric, osName, in block "system". Only its value changes
    /// between uploads.
    /// </summary>
    private static string Upload(string os) =>
        "{ \"metrics\": { \"system\": { \"ARM:BLOCK\": { \"status\": \"Ok\", \"blockName\": \"system\" }, " +
        "\"osName\": { \"scope\": \"inventory\", \"type\": \"String\", \"description\": \"Operating system\", \"value\": \"" + os + "\", " +
        "\"borderConditions\": false, \"measurementTime\": \"2025-01-15T10:00:00Z\" } } } }";

    [Fact]
    public async Task ChangedInventoryValueDeviatesUntilAcceptedAsReference()
    {
        // HostDataProcessor is registered in a child scope, which is disposed when the test ends.
        using var scope = _fixture.Container.BeginLifetimeScope(b => b.RegisterType<HostDataProcessor>());
        var processor = scope.Resolve<HostDataProcessor>();
        var hosts = _fixture.Resolve<HostRepository>();
        var host = new HostEntity { IpAddress = "127.0.0.77", Name = "agent-" + Guid.NewGuid().ToString("N")[..8], Guid = Guid.NewGuid() };
        await hosts.Save(host);
        foreach (var os in new[] { "Debian 12", "Debian 13" })
        {
            await _fixture.Resolve<HostDataRepository>().Create(new HostDataEntity { Host = host, Data = Upload(os), UploadDate = DateTime.UtcNow });
            // Processing after each upload makes Debian 12 the reference before Debian 13 arrives
            // and shows as the deviation.
            await processor.ProcessData();
        }

        var configurations = _fixture.Resolve<HostConfigurationService>();
        var row = Assert.Single(await configurations.GetAll(host.Id));
        Assert.Equal(("Debian 12", "Debian 13"), (row.ReferenceValue, row.CurrentValue));
        Assert.Equal(HostStatus.Warning, (await hosts.FindOne(host.Id)).GetState());

        // The subscription is made before saving, and the 200 ms delay lets it take effect. Redis
        // pub/sub does not keep messages, so one published earlier would be lost.
        var published = new TaskCompletionSource<int>();
        _fixture.Resolve<RedisPubSubRepository>().Sub<int>(HostRedisNotificationChannels.HostReferenceConfigurationUpdated,
            id => { if (id == host.Id) published.TrySetResult(id); });
        await Task.Delay(200);
        await configurations.SaveCurrentConfigurationForHost(host.Id);

        Assert.Equal(host.Id, await published.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal("Debian 13", Assert.Single(await configurations.GetAll(host.Id)).ReferenceValue);
    }
}
