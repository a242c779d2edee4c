using Autofac;
using Npgsql;
using Vallalin.Common.Cryptography;
using Vallalin.Common.Services.Config;
using Vallalin.Dal;
using Vallalin.Dal.DbMigration;
using Xunit;

namespace Vallalin.Dal.Tests;

/// <summary>
/// The container as the programs build it from DalModule, over database raltevex. The entities of
/// eight tables name the catalog raltevex, so the tests use that database: its schema is dropped
/// once and built again by DbMigrator, as on an empty database.
/// </summary>
public sealed class DalContainer : IDisposable
{
    public IContainer Container { get; }

    public int FirstMigrationJournalCount { get; }

    public DalContainer()
    {
        var builder = new ContainerBuilder();
        builder.RegisterModule(new DalModule());
        // Until a CommonModule registers it: the product's own encryptor.
        builder.RegisterType(typeof(IEncryptor).Assembly.GetType("Vallalin.Common.Cryptography.AesEncryptor")!).As<IEncryptor>().SingleInstance();
        Container = builder.Build();

        Execute("DROP SCHEMA IF EXISTS public CASCADE; DROP SCHEMA IF EXISTS obac CASCADE; CREATE SCHEMA public;");
        Container.Resolve<DbMigrator>().Run();
        FirstMigrationJournalCount = Scalar<long>("SELECT count(*) FROM public.schemaversions") is var n ? (int)n : 0;
    }

    public T Resolve<T>() => Container.Resolve<T>();

    public void Execute(string sql)
    {
        using var connection = new NpgsqlConnection(Resolve<DbProperties>().ToConnectionString());
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        command.ExecuteNonQuery();
    }

    public T Scalar<T>(string sql)
    {
        using var connection = new NpgsqlConnection(Resolve<DbProperties>().ToConnectionString());
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        return (T)command.ExecuteScalar()!;
    }

    public void Dispose() => Container.Dispose();
}

[CollectionDefinition(nameof(DalContainer))]
public class DalCollection : ICollectionFixture<DalContainer>
{
}
