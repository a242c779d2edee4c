/*
 * Runs the Collector's poll path end to end. CollectorFixture gives the run its own migrated
 * PostgreSQL database and copies the stub files into a temporary folder. It puts the process in
 * stub Read mode, imports three model/profile pairs and saves four hosts. CollectorPollTests
 * builds one CollectorTask per poll in a child lifetime scope, runs it, and checks what the poll
 * left in Redis state, host status, host configuration, data history and the host log. Every test
 * in the class shares one fixture. Hosts therefore keep their state between polls, and tests that
 * edit a stub file or the stub mode put it back in finally.
 */
using Autofac;
using System.Reflection;
using Npgsql;
using Vallalin.Collector.NotificationRule;
using Vallalin.Collector.Polling;
using Vallalin.Collector.Polling.CollectorTasks;
using Vallalin.Collector.Services;
using Vallalin.Common.Enums;
using Vallalin.Common.Events;
using Vallalin.Common.Exceptions;
using Vallalin.Common.Licensing;
using Vallalin.Common.Services.Config;
using Vallalin.Common.Stubs;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.DB.Ids;
using Vallalin.Dal.DbMigration;
using Vallalin.Dal.Redis.Repositories;
using Vallalin.Dal.Repositories.DeviceModel;
using Vallalin.Dal.Repositories.Host;
using Vallalin.Dal.Repositories.HostConfiguration;
using Vallalin.Dal.Synchronization.Host;
using Vallalin.Dal.TextTemplates.SystemEvents;
using Vallalin.Inventory;
using Vallalin.Inventory.Parsing;
using Vallalin.Inventory.Validation.VallalinDb;
using Vallalin.SharedLogic.Events;
using Vallalin.SharedLogic.Licensing;
using Vallalin.SharedLogic.Services;
using Vallalin.SharedLogic.Services.HostNotification;
using Vallalin.SharedLogic.Services.SystemLogSettings;
using Vallalin.SharedLogic.SystemEvent;
using Xunit;

namespace Vallalin.Collector.Tests;

/// <summary>
/// The Collector's own container (VallalinApp) in stub replay mode (DOZ_STUBS_STATE=Read) on a copy of
/// Data/stubs, against the PostgreSQL and Redis of .ci/run, on a database of this run's own that
/// DbMigrator creates (dropped at the end). The model and profile of Data/ go in through the inventory
/// import (DbInspector/DbUpdater); the hosts are stored already in MONITORING (or SERVICE) mode, as no licence exists here.
/// </summary>
public class CollectorFixture : IAsyncLifetime
{
    /// <summary>
    /// Twelve hex characters of a fresh Guid make the database name unique per run, so runs against
    /// the same server do not collide. DisposeAsync drops the database by this same name.
    /// </summary>
    private readonly string _database = "collector_test_" + Guid.NewGuid().ToString("N")[..12];
    /// <summary>
    /// Tests rewrite and move files here, so they work on a copy and the stub files in the build
    /// output stay untouched.
    /// </summary>
    public string StubFolder { get; } = Path.Combine(Path.GetTempPath(), "vallalin-stubs-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// This is VallalinApp's static container, so every Resolve goes through the program's own
    /// registrations. Changes to resolved singletons such as DbProperties or StubProperties are
    /// seen by every later test.
    /// </summary>
    public IContainer Container => VallalinApp.Container;
    /// <summary>
    /// Ids of the hosts saved in InitializeAsync. HostId and ServiceHostId share model.json,
    /// LiveHostId uses live-model.json and ListHostId uses list-model.json.
    /// </summary>
    public int HostId { get; private set; }
    public int LiveHostId { get; private set; }
    public int ServiceHostId { get; private set; }
    public int ListHostId { get; private set; }

    public async Task InitializeAsync()
    {
        // The copy is made before DOZ_STUBS points at it, so the folder is already filled when the
        // stub setting is read.
        CopyDirectory(Path.Combine(AppContext.BaseDirectory, "Data", "stubs"), StubFolder);
        Environment.SetEnvironmentVariable("DOZ_STUBS_STATE", "Read");
        Environment.SetEnvironmentVariable("DOZ_STUBS", StubFolder);
        // This Npgsql switch restores the legacy mapping of DateTime to timestamp columns, which
        // accepts DateTime values of any Kind.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

        // Must come before DbMigrator.Run, so that the migration works on this run's database and
        // not on the configured one.
        Container.Resolve<DbProperties>().PgDatabse = _database;
        Container.Resolve<DbMigrator>().Run();
        // host ids key the Redis state; start them apart from other test databases
        Execute("select setval('hibernate_sequence', @start)", ("start", (long)Random.Shared.Next(100_000, 1_000_000_000)));
        // as Program.Main does: NewDataReadyEvent -> DataHistoryService
        typeof(Program).GetMethod("SetupEventBus", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
        // A model must be imported before AddHost, because AddHost loads the model and its single
        // profile by model id. HostId and ServiceHostId reuse this one import.
        var modelId = await Import("model.json", "profile.json");
        HostId = await AddHost(modelId, DeviceModes.MONITORING);
        ServiceHostId = await AddHost(modelId, DeviceModes.SERVICE);
        // The inner await finishes the import before AddHost is called with the returned model id.
        LiveHostId = await AddHost(await Import("live-model.json", "live-profile.json"), DeviceModes.MONITORING);
        ListHostId = await AddHost(await Import("list-model.json", "list-profile.json"), DeviceModes.MONITORING);
    }

    public Task DisposeAsync()
    {
        // Pooled connections to the test database are closed first, so they do not keep sessions
        // open on the database being dropped.
        NpgsqlConnection.ClearAllPools();
        var properties = Container.Resolve<DbProperties>();
        // A database cannot be dropped while connected to it. Execute builds its connection from
        // these shared properties, so they are pointed at postgres first.
        properties.PgDatabse = "postgres";
        // WITH (FORCE) ends any sessions still connected so the drop does not fail.
        Execute($"DROP DATABASE IF EXISTS {_database} WITH (FORCE)");
        // Deletes the stub copy recursively, including any files the tests rewrote or added.
        Directory.Delete(StubFolder, true);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Opens a new connection on every call from the current DbProperties, so it follows the
    /// PgDatabse switch in DisposeAsync. It returns the first column of the first row; for count(*)
    /// that is a boxed long.
    /// </summary>
    public object Execute(string sql, params (string Name, object Value)[] parameters)
    {
        using var connection = new NpgsqlConnection(Container.Resolve<DbProperties>().ToConnectionString());
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value);
        return command.ExecuteScalar();
    }

    /// <summary>
    /// Stub files that the tests edit for HostId sit under server, then Stub server, then the host
    /// IP. ListHostId's files are under List server instead.
    /// </summary>
    public string HostStubFolder => Path.Combine(StubFolder, "server", "Stub server", "127.0.0.1");

    /// <summary>
    /// Imports a model and then its profile through the inventory path, and returns the model id
    /// that the profile carries.
    /// </summary>
    private async Task<int> Import(string modelFile, string profileFile)
    {
        string Read(string name) => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", name));
        // DbInspector and DbUpdater are registered only in this child scope. They are released
        // when Import returns, and the shared container stays as the program built it.
        using var scope = Container.BeginLifetimeScope(b =>
        {
            b.RegisterType<DbInspector>();
            b.RegisterType<DbUpdater>();
        });
        var inspector = scope.Resolve<DbInspector>();
        var updater = scope.Resolve<DbUpdater>();
        // Read once and used for both inspections, so the model pass and the profile pass start
        // from the same id.
        var maxId = await scope.Resolve<MaxIdProvider>().GetMaxId();

        var model = ProfileParser.ParseModelFromStringJson(Read(modelFile));
        // The model is written before the profile is parsed and inspected. The profile pass then
        // gives null in place of a model inspection result.
        await updater.UpdateDatabase(new InventoryLogger(false), await inspector.Inspect(model, modelFile, maxId));
        var profile = ProfileParser.ParseStringJsons(Read(modelFile), Read(profileFile));
        await updater.UpdateDatabase(new InventoryLogger(false), null, await inspector.Inspect(profile, maxId, profileFile));
        // ModelId is a nullable int, so .Value throws if the parsed profile's model has no id.
        return profile.Model.ModelId!.Value;
    }

    private async Task<int> AddHost(int modelId, string deviceMode)
    {
        var hosts = Container.Resolve<HostRepository>();
        var hostType = await hosts.GetHostTypeByName("server");

        var model = await Container.Resolve<DeviceModelRepository>().FindOne(modelId);
        // Single throws unless the model has exactly one profile, so each imported pair must give
        // its model one profile.
        var profileId = (await Container.Resolve<ProfileJsonDatabaseService>().GetProfileIdsByModelId(modelId)).Single().Id;
        // The mode is set directly and IsLicensed is true. With no licence present, nothing else
        // would move the host into MONITORING or SERVICE.
        var host = new HostEntity
        {
            IpAddress = "127.0.0.1",
            Name = "stub-host-" + Guid.NewGuid().ToString("N")[..8],
            DeviceMode = deviceMode,
            Model = model,
            HostType = hostType,
            ProfileId = profileId,
            SnmpCommunity = "public",
            SnmpVersion = "2",
            IsLicensed = true,
            Guid = Guid.NewGuid(),
        };
        await hosts.Save(host);
        // Save fills Id from hibernate_sequence, which InitializeAsync moved to a random start.
        return host.Id;
    }

    /// <summary>
    /// Copies files only. Directories without files are not created, and File.Copy throws if a
    /// target exists, which the fresh folder name rules out.
    /// </summary>
    private static void CopyDirectory(string from, string to)
    {
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }
}

public class CollectorPollTests : IClassFixture<CollectorFixture>
{
    private readonly CollectorFixture _fixture;

    public CollectorPollTests(CollectorFixture fixture) => _fixture = fixture;

    /// <summary>
    /// Loads the host through GetHostsForCollector, so the task gets the host as the collector
    /// would load it. A child host, if given, is attached before the run.
    /// </summary>
    private async Task<Vallalin.SharedLogic.Polling.CollectedHostResult> Poll(int hostId, HostEntity? child = null)
    {
        var container = _fixture.Container;
        var host = (await container.Resolve<HostRepository>().GetHostsForCollector()).Single(h => h.Id == hostId);
        using var scope = container.BeginLifetimeScope(b => b.RegisterType<CollectorTask>());
        // Collector's constructor sizes the shared semaphore before it builds its tasks.
        var semaphore = scope.Resolve<CollectorTaskSemaphore>();
        // Sized from the configured collector thread count before any task is built.
        semaphore.Initialize(container.Resolve<ConfigService>().PollingProps.Threads.collector);
        // The same semaphore is passed to the parent and to a child, so both tasks draw on one set
        // of slots.
        CollectorTask NewTask(HostEntity h) => scope.Resolve<CollectorTask>(new TypedParameter(typeof(HostEntity), h), new TypedParameter(typeof(CollectorTaskSemaphore), semaphore));
        var task = NewTask(host);
        if (child != null) task.AttachChildren(new[] { NewTask(child) });
        // The scope, and the tasks resolved in it, are disposed after the awaited run ends.
        return await task.Run();
    }

    [Fact]
    public void ContainerResolvesWhatProgramResolves()
    {
        var c = _fixture.Container;
        Assert.NotNull(c.Resolve<UnhandledExceptionTrapper>());
        Assert.NotNull(c.Resolve<DbMigrator>());
        Assert.NotNull(c.Resolve<MaxSupportedDeviceCountTracker>());
        Assert.NotNull(c.Resolve<LicenseManager>());
        Assert.NotNull(c.Resolve<ConfigService>());
        Assert.NotNull(c.Resolve<EventBus>());
        Assert.NotNull(c.Resolve<NewDataReadyEventConsumer>());
        Assert.NotNull(c.Resolve<CacheInvalidationService>());
        Assert.NotNull(c.Resolve<HostRedisSubscriptionService>());
        Assert.NotNull(c.Resolve<IHostDistributedSynchronizer>());
        Assert.NotNull(c.Resolve<TimeZoneCacheInvalidationService>());
        Assert.NotNull(c.Resolve<NotificationRuleCleanupService>());
        Assert.NotNull(c.Resolve<FromConfigToDbSettingsWriterService>());
        Assert.NotNull(c.Resolve<SystemLogSettingsUpdaterService>());
        Assert.NotNull(c.Resolve<DynamicCompensationSettingsService>());
        Assert.NotNull(c.Resolve<CollectorsAggregator>());
        Assert.NotNull(c.Resolve<CollectorStubModeRepository>());
        Assert.NotNull(c.Resolve<SystemEventMessageBuilder>());
        Assert.NotNull(c.Resolve<SystemEventProcessor>());
        Assert.NotNull(c.Resolve<RedisPubSubRepository>());
    }

    [Fact]
    public async Task PollFromStubsWritesStateStatusAndConfiguration()
    {
        var result = await Poll(_fixture.HostId);

        // The poll's message is the assertion text, so a failed poll shows why it failed.
        Assert.False(result.Exception, result.Message);
        var c = _fixture.Container;
        // The state JSON is checked as text, so each assertion only needs the value to appear
        // somewhere in it.
        var state = (await c.Resolve<StateJsonRedisRepository>().GetStateJson(_fixture.HostId)).ToString();
        Assert.Contains("23.5", state);      // snmp:oid stub
        Assert.Contains("2.45", state);      // command: stub (ipmitool mc info)
        Assert.Contains("Stub Systems", state); // echo:
        var status = await c.Resolve<HostStatusRepository>().FindOne(_fixture.HostId);
        Assert.Equal(HostStatus.OK, Enum.Parse<HostStatus>(status.Status)); // every value OK: CoreService computes OK
        var configuration = await c.Resolve<HostConfigurationRepository>().FindByHostId(_fixture.HostId, true);
        // one row per STATIC parameter (statusSource "ok": bmcFirmware)
        var row = Assert.Single(configuration);
        Assert.Equal("2.45", row.ReferenceValue); // the reference starts as the collected value
    }

    [Fact]
    public async Task SecondPollReadsTheChangedStub()
    {
        // The stub file is named after the command line, with {IP}, {LOGIN} and {PASS} left
        // unexpanded.
        var fan = Path.Combine(_fixture.HostStubFolder, "shell", "ipmitool -I lanplus -H {IP} -U {LOGIN} -P {PASS} sensor reading FAN1.data");
        await Poll(_fixture.HostId);
        // Written after the first poll, so the second poll can only show 9100 if it reads the file
        // again. The finally block writes 8400 back whatever the assertions do.
        File.WriteAllText(fan, "9100");
        try
        {
            Assert.False((await Poll(_fixture.HostId)).Exception);
            Assert.Contains("9100", (await _fixture.Container.Resolve<StateJsonRedisRepository>().GetStateJson(_fixture.HostId)).ToString());
        }
        finally
        {
            File.WriteAllText(fan, "8400");
        }
    }

    [Fact]
    public async Task PollWritesHistoryOfTheNumericReading()
    {
        // Polled here because data_history holds rows from every poll of this host in the shared
        // fixture; the count only has to be above zero.
        Assert.False((await Poll(_fixture.HostId)).Exception);

        // inletTemp (DOUBLE, sensors) of the first poll that collected the host
        Assert.NotEqual(0L, _fixture.Execute("select count(*) from data_history where host_id = @h and value = 23.5", ("h", _fixture.HostId)));
    }

    /// <summary>
    /// The full host log that the notification rules attach maps the ids of the polled host's model,
    /// profile, blocks and variables to their entity types (id_map_{host id}.csv).
    /// </summary>
    [Fact]
    public async Task FullHostLogOfAPolledHostMapsItsIds()
    {
        // The host is polled first, so the log covers a host with collected data.
        Assert.False((await Poll(_fixture.HostId)).Exception);

        var log = await _fixture.Container.Resolve<HostLogService>().GetFullHostLog(_fixture.HostId);

        // The log content is a zip archive read from memory. GetEntry returns null if the id map
        // entry is missing, and the ! then fails the test at Open.
        using var zip = new System.IO.Compression.ZipArchive(new MemoryStream(log.Content));
        using var reader = new StreamReader(zip.GetEntry($"id_map_{_fixture.HostId}.csv")!.Open());
        // Skips the header line and takes the first column. Distinct keeps first-seen order, so
        // the assertion also checks that Model, Profile, Block and Variable come in that order.
        var types = (await reader.ReadToEndAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(l => l.Split(',')[0]).Distinct();
        Assert.Equal(new[] { "Model", "Profile", "Block", "Variable" }, types);
    }

    [Fact]
    public async Task MissingPingStubGivesTheHostErrorOutput()
    {
        // Renaming the ping stub makes its reply missing for this poll. The finally block renames
        // it back.
        var ping = Path.Combine(_fixture.HostStubFolder, "ping", "{IP}.data");
        File.Move(ping, ping + ".away");
        try
        {
            var result = await Poll(_fixture.HostId);

            // Both the returned result and the stored status must show ERROR_OUTPUT.
            Assert.Equal(HostStatus.ERROR_OUTPUT, result.HostStatus);
            var status = await _fixture.Container.Resolve<HostStatusRepository>().FindOne(_fixture.HostId);
            Assert.Equal(HostStatus.ERROR_OUTPUT, Enum.Parse<HostStatus>(status.Status));
        }
        finally
        {
            File.Move(ping + ".away", ping);
        }
    }

    [Fact]
    public async Task HostInServiceModeIsNotPolledAndGetsMaintenance()
    {
        // The SERVICE-mode host returns MAINTENANCE and no data, so nothing is collected for it.
        var result = await Poll(_fixture.ServiceHostId);

        Assert.Equal(HostStatus.MAINTENANCE, result.HostStatus);
        Assert.Null(result.Data);
    }

    [Fact]
    public async Task ChildSkippedByItsMaintenanceWindowLeavesTheParentItsStatus()
    {
        // The child is changed in memory only and never saved, so only this poll sees the new
        // parent and maintenance window.
        var child = (await _fixture.Container.Resolve<HostRepository>().GetHostsForCollector()).Single(h => h.Id == _fixture.LiveHostId);
        child.ParentHostId = _fixture.ServiceHostId;
        (child.DoNotMonitorStart, child.DoNotMonitorDurationMins) = (DateTime.UtcNow, 60);

        // A window that starts now and lasts 60 minutes covers the poll. The parent, the SERVICE
        // host, still reports its own MAINTENANCE.
        Assert.Equal(HostStatus.MAINTENANCE, (await Poll(_fixture.ServiceHostId, child)).HostStatus);
    }

    /// <summary>
    /// A list-block slot stored without a string index (no reply for disk 2) that answers with one
    /// on a later poll leaves the stored set, and that poll still ends without an error.
    /// </summary>
    [Fact]
    public async Task ListSlotThatGainsAStringIndexIsPolledWithoutAnError()
    {
        // The first poll stores the list slot without a string index, because disk 2 has no reply
        // yet.
        Assert.False((await Poll(_fixture.ListHostId)).Exception);
        // Gives disk 2 a reply of 42, so the next poll finds a string index for the slot that was
        // stored without one. The file stays in the stub copy afterwards.
        File.WriteAllText(Path.Combine(_fixture.StubFolder, "server", "List server", "127.0.0.1", "shell", "disk {IP} 2.data"), "42");

        var result = await Poll(_fixture.ListHostId);

        Assert.False(result.Exception, result.Message);
    }

    [Fact]
    public async Task LivePollReadsSnmpFromSnmpd()
    {
        // no stubs: the SNMP variable asks the snmpd that .ci/run starts on 127.0.0.1
        var stubs = _fixture.Container.Resolve<StubProperties>();
        // StubProperties is shared, so the mode change reaches this poll. The finally block
        // restores Read for the other tests.
        stubs.Mode = StubMode.Disabled;
        try
        {
            var result = await Poll(_fixture.LiveHostId);

            Assert.False(result.Exception, result.Message);
            var state = await _fixture.Container.Resolve<StateJsonRedisRepository>().GetStateJson(_fixture.LiveHostId);
            Assert.Contains(Environment.MachineName, state.ToString()); // sysName.0
        }
        finally
        {
            stubs.Mode = StubMode.Read;
        }
    }
}
