using Autofac;
using Npgsql;
using Vallalin.Common;
using Vallalin.Common.Services.Config;
using Vallalin.Dal;
using Vallalin.Dal.DbMigration;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.DB.Ids;
using Vallalin.Dal.Repositories.Host;
using Vallalin.Inventory;
using Vallalin.Inventory.Parsing;
using Vallalin.Inventory.Validation.VallalinDb;
using Vallalin.SharedLogic.Services;
using Xunit;

namespace Vallalin.SharedLogic.Tests;

/// <summary>
/// The container of the Common, Dal, Inventory and SharedLogic modules as the Collector builds it,
/// in stub replay mode (DOZ_STUBS_STATE=Read) on a copy of Data/stubs, against the PostgreSQL and
/// Redis of .ci/run. Its database is this run's own: migrated at start, dropped at the end.
/// </summary>
public sealed class SharedLogicContainer : IDisposable
{
    /// <summary>
    /// The name is unique per run and uses only lowercase hex after the prefix. It must stay that
    /// way because Dispose puts it unquoted into DROP DATABASE.
    /// </summary>
    private readonly string _database = "sharedlogic_test_" + Guid.NewGuid().ToString("N")[..12];
    private int? _modelId;

    public string StubFolder { get; } = Path.Combine(Path.GetTempPath(), "sharedlogic-stubs-" + Guid.NewGuid().ToString("N"));

    public IContainer Container { get; }

    public SharedLogicContainer()
    {
        // The stubs are copied to a temp folder so replay runs on a copy, which Dispose deletes.
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Data", "stubs"), "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(StubFolder, Path.GetRelativePath(Path.Combine(AppContext.BaseDirectory, "Data", "stubs"), file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }

        // These variables are set before the container is built and before anything is resolved
        // from it.
        Environment.SetEnvironmentVariable("DOZ_STUBS_STATE", "Read");
        Environment.SetEnvironmentVariable("DOZ_STUBS", StubFolder);
        // This is a process-wide Npgsql switch, set here before any connection is opened.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

        var builder = new ContainerBuilder();
        builder.RegisterModule(new CommonModule());
        builder.RegisterModule(new DalModule());
        builder.RegisterModule(new InventoryModule());
        builder.RegisterModule(new SharedLogicModule());
        Container = builder.Build();
        // The database name is set before DbMigrator runs, so migration works on this run's
        // database.
        Container.Resolve<DbProperties>().PgDatabse = _database;
        Container.Resolve<DbMigrator>().Run();
    }

    public T Resolve<T>() => Container.Resolve<T>();

    /// <summary>
    /// The model and profile of Data/ as the inventory import (DbInspector, DbUpdater) stores them,
    /// with the "server" host type they name.
    /// </summary>
    public async Task<(int ModelId, int ProfileId, HostTypeEntity HostType)> ImportModel()
    {
        var hosts = Resolve<HostRepository>();
        // The import runs once per fixture. Later calls only look up the profile id and the host
        // type.
        if (_modelId == null)
        {
            string Read(string name) => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", name));
            using var scope = Container.BeginLifetimeScope(b =>
            {
                b.RegisterType<DbInspector>();
                b.RegisterType<DbUpdater>();
            });
            var inspector = scope.Resolve<DbInspector>();
            var updater = scope.Resolve<DbUpdater>();
            // One max id is read and used for both inspections.
            var maxId = await scope.Resolve<MaxIdProvider>().GetMaxId();
            // The model is imported first, then the profile that names it.
            await updater.UpdateDatabase(new InventoryLogger(false), await inspector.Inspect(ProfileParser.ParseModelFromStringJson(Read("model.json")), "model.json", maxId));
            var profile = ProfileParser.ParseStringJsons(Read("model.json"), Read("profile.json"));
            await updater.UpdateDatabase(new InventoryLogger(false), null, await inspector.Inspect(profile, maxId, "profile.json"));
            _modelId = profile.Model.ModelId!.Value;
        }

        // Single throws unless the model has exactly one profile.
        var profileId = (await Resolve<ProfileJsonDatabaseService>().GetProfileIdsByModelId(_modelId.Value)).Single().Id;
        return (_modelId.Value, profileId, await hosts.GetHostTypeByName("server"));
    }

    public void Dispose()
    {
        // DbProperties is resolved before the container is disposed, since nothing can be resolved
        // afterwards.
        var properties = Resolve<DbProperties>();
        Container.Dispose();
        // Clears pooled connections to the test database. WITH (FORCE) ends any that are still
        // open.
        NpgsqlConnection.ClearAllPools();
        // Connects to postgres because a database cannot be dropped over a connection to itself.
        properties.PgDatabse = "postgres";
        using (var connection = new NpgsqlConnection(properties.ToConnectionString()))
        {
            connection.Open();
            using var command = new NpgsqlCommand($"DROP DATABASE IF EXISTS {_database} WITH (FORCE)", connection);
            command.ExecuteNonQuery();
        }

        Directory.Delete(StubFolder, true);
    }
}

/// <summary>
/// All test classes in this collection share one container and one database, and xUnit does not run
/// them in parallel.
/// </summary>
[CollectionDefinition(nameof(SharedLogicContainer))]
public class SharedLogicCollection : ICollectionFixture<SharedLogicContainer>
{
}
