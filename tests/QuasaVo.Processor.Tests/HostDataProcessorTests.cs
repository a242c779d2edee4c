using Autofac;
using Npgsql;
using QuasaVo.Processor.Services;
using Vallalin.Common.Services.Config;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.DbMigration;
using Vallalin.Dal.Redis;
using Vallalin.Dal.Redis.Repositories;
using Vallalin.Dal.Repositories.Host;
using Vallalin.Dal.Repositories.HostData;
using Vallalin.Dal.Repositories.Variable;
using Vallalin.SharedLogic.Services;
using Xunit;

namespace QuasaVo.Processor.Tests;

/// <summary>
/// The Processor's own container (ProcessorApp) against the PostgreSQL and Redis of .ci/run, on a
/// database of this run's own that DbMigrator creates (dropped at the end), so a drain sees only the
/// uploads of these tests.
/// </summary>
public class ProcessorFixture : IDisposable
{
    /// <summary>
    /// A fresh name per run keeps parallel or leftover test databases apart.
    /// </summary>
    private readonly string _database = "processor_test_" + Guid.NewGuid().ToString("N")[..12];
    /// <summary>
    /// ProcessorApp.Container is static, so every test in this process shares it, and the
    /// DbProperties changes below.
    /// </summary>
    public IContainer Container => ProcessorApp.Container;

    public ProcessorFixture()
    {
        // Set before the migration opens the first Npgsql connection.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        // Must precede DbMigrator.Run, or the migration would run against the configured database.
        Container.Resolve<DbProperties>().PgDatabse = _database;
        Container.Resolve<DbMigrator>().Run();
        // host ids key the Redis state; start them apart from other test databases
        Execute("select setval('hibernate_sequence', @start)", ("start", (long)Random.Shared.Next(100_000, 1_000_000_000)));
    }

    public async Task<(HostEntity Host, HostDataEntity Data)> Upload(string data)
    {
        // A fresh name and Guid per upload, so tests sharing the database never reuse a host.
        var host = new HostEntity { IpAddress = "127.0.0.1", Name = "agent-" + Guid.NewGuid().ToString("N")[..8], Guid = Guid.NewGuid() };
        await Container.Resolve<HostRepository>().Save(host);
        var row = await Container.Resolve<HostDataRepository>().Create(
            new HostDataEntity { Host = host, Data = data, UploadDate = DateTime.UtcNow, IsProcessed = false });
        return (host, row);
    }

    private void Execute(string sql, params (string Name, object Value)[] parameters)
    {
        using var connection = new NpgsqlConnection(Container.Resolve<DbProperties>().ToConnectionString());
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value);
        command.ExecuteNonQuery();
    }

    public void Dispose()
    {
        // Pooled connections to the test database would block the drop; WITH (FORCE) ends any
        // still open.
        NpgsqlConnection.ClearAllPools();
        // A database cannot be dropped from a connection to itself, so the drop runs on postgres.
        Container.Resolve<DbProperties>().PgDatabse = "postgres";
        // A database name cannot be a command parameter, so it is interpolated.
        Execute($"DROP DATABASE IF EXISTS {_database} WITH (FORCE)");
    }
}

public class HostDataProcessorTests : IClassFixture<ProcessorFixture>
{
    private readonly ProcessorFixture _fixture;
    private IContainer Container => _fixture.Container;

    public HostDataProcessorTests(ProcessorFixture fixture) => _fixture = fixture;

    /// <summary>
    /// upload.json is read from the build output folder.
    /// </summary>
    private static string Upload() => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "upload.json"));

    [Fact]
    public void ContainerResolvesWhatProgramResolves()
    {
        Assert.NotNull(Container.Resolve<HostDataProcessorSpyService>());
        Assert.NotNull(Container.Resolve<HostDataProcessorRunner>());
        Assert.NotNull(Container.Resolve<HostEventWriteService>());
    }

    [Fact]
    public async Task TimerCycleTurnsAnUploadIntoStateRowsAndProcessedMark()
    {
        var (host, row) = await _fixture.Upload(Upload());

        // what HostDataProcessorRunner's timer runs
        await Container.Resolve<HostDataProcessor>().ProcessData();

        var state = await Container.Resolve<StateJsonRedisRepository>().GetStateJson(host.Id);
        // Both values come from Data/upload.json; changing that file changes these expectations.
        Assert.Equal("41.5", state["metrics"]!["system"]!["cpuTemp"]!["value"]!.ToString());
        Assert.Equal("Debian GNU/Linux 12", state["metrics"]!["system"]!["osName"]!["value"]!.ToString());
        Assert.NotNull(await Container.Resolve<VariableRepository>().Get("metrics.system.cpuTemp"));
        Assert.Contains(await Container.Resolve<HostConfigurationService>().GetAll(host.Id), x => x.CurrentValue == "Debian GNU/Linux 12");
        Assert.NotNull((await Container.Resolve<HostRepository>().FindOne(host.Id)).LastMetrics);
        // Processing the row takes it out of the unprocessed set.
        Assert.DoesNotContain(await Container.Resolve<HostDataRepository>().GetLast10Unprocessed(), x => x.Id == row.Id);
    }

    [Fact]
    public async Task ReferenceConfigurationUpdateReprocessesTheHost()
    {
        var (host, _) = await _fixture.Upload(Upload());
        await Container.Resolve<HostDataProcessor>().ProcessData();
        var statuses = Container.Resolve<HostStatusRepository>();
        // Removing the status makes its reappearance the proof that the notification path
        // reprocessed the host.
        await statuses.Remove(host.Id);

        // Redis pub/sub keeps no message for later subscribers, so the listener is started before
        // Pub.
        Container.Resolve<HostDataProcessorSpyService>().Run();
        Container.Resolve<RedisPubSubRepository>().Pub(HostRedisNotificationChannels.HostReferenceConfigurationUpdated, host.Id);

        // Up to 100 checks, 100 ms apart: about ten seconds.
        for (var i = 0; i < 100 && !statuses.Exists(host.Id); i++)
            await Task.Delay(100);
        Assert.True(statuses.Exists(host.Id));
    }

    [Fact]
    public async Task UploadThatIsNotJsonIsMarkedProcessedAndDoesNotStopTheDrain()
    {
        // The bad row goes in first, so the good one can only be processed if the drain gets past
        // the failure.
        var (_, bad) = await _fixture.Upload("not json");
        var (host, good) = await _fixture.Upload(Upload());

        await Container.Resolve<HostDataProcessor>().ProcessData();

        var unprocessed = await Container.Resolve<HostDataRepository>().GetLast10Unprocessed();
        Assert.DoesNotContain(unprocessed, x => x.Id == bad.Id || x.Id == good.Id);
        Assert.NotNull((await Container.Resolve<HostRepository>().FindOne(host.Id)).LastMetrics);
    }
}
