using Autofac;
using Npgsql;
using Vallalin.Common;
using Vallalin.Common.Services.Config;
using Vallalin.Dal;
using Vallalin.Dal.DbMigration;
using Xunit;

namespace Vallalin.Dal.Tests;

/// <summary>
/// The container as the programs build it from DalModule and CommonModule. The DbProperties it
/// resolves name a database of this run's own, which DbMigrator creates empty and fills; it is
/// dropped at the end.
/// </summary>
public sealed class DalContainer : IDisposable
{
    /// <summary>
    /// Lower-case hex from the GUID, so the name is a valid unquoted identifier in the DROP below
    /// and differs on every run.
    /// </summary>
    private readonly string _database = "dal_test_" + Guid.NewGuid().ToString("N")[..12];

    public IContainer Container { get; }

    public int FirstMigrationJournalCount { get; }

    public DalContainer()
    {
        var builder = new ContainerBuilder();
        builder.RegisterModule(new DalModule());
        builder.RegisterModule(new CommonModule());
        Container = builder.Build();
        // Set before DbMigrator runs, so it creates and migrates this database rather than the
        // configured one.
        Container.Resolve<DbProperties>().PgDatabse = _database;

        Container.Resolve<DbMigrator>().Run();
        // count(*) is bigint, hence long before the cast.
        FirstMigrationJournalCount = (int)Scalar<long>("SELECT count(*) FROM schemaversions");
    }

    public T Resolve<T>() => Container.Resolve<T>();

    public void Execute(string sql) => Scalar<object>(sql);

    public T Scalar<T>(string sql)
    {
        using var connection = new NpgsqlConnection(Resolve<DbProperties>().ToConnectionString());
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        return (T)command.ExecuteScalar()!;
    }

    public void Dispose()
    {
        var properties = Resolve<DbProperties>();
        Container.Dispose();
        // Pooled connections to the test database are closed before it is dropped.
        NpgsqlConnection.ClearAllPools();
        // The drop runs from the postgres database, since a session cannot drop the database it is
        // connected to. WITH (FORCE) ends any sessions still open on it.
        properties.PgDatabse = "postgres";
        using var connection = new NpgsqlConnection(properties.ToConnectionString());
        connection.Open();
        using var command = new NpgsqlCommand($"DROP DATABASE IF EXISTS {_database} WITH (FORCE)", connection);
        command.ExecuteNonQuery();
    }
}

/// <summary>
/// Every test class in this collection shares one DalContainer and so one database. xUnit runs them
/// one at a time.
/// </summary>
[CollectionDefinition(nameof(DalContainer))]
public class DalCollection : ICollectionFixture<DalContainer>
{
}
