using Npgsql;

namespace Selrelio.OBAC.Tests;

/// <summary>
/// A fresh database on the PostgreSQL .ci/run starts, with Vallalin.Dal's 0002_Obac.sql applied;
/// dropped at the end.
/// </summary>
public sealed class ObacDatabase : IDisposable
{
    private static readonly string Server =
        $"server={Environment.GetEnvironmentVariable("PG_HOST") ?? "127.0.0.1"}; port={Environment.GetEnvironmentVariable("PG_PORT") ?? "5432"}";
    private readonly string _name = "obac_test_" + Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// In the form Vallalin.Common's DbProperties.ToConnectionString gives DalModule.
    /// </summary>
    public string ConnectionString => $"{Server}; database={_name};user id=django;password=;MaxPoolSize=10; Timeout=15";

    public ObacDatabase()
    {
        Execute($"{Server}; database=raltevex;user id=django", $"create database {_name}");
        Execute(ConnectionString, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "0002_Obac.sql")));
    }

    private static void Execute(string connectionString, string sql)
    {
        using var connection = new NpgsqlConnection(connectionString);
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        command.ExecuteNonQuery();
    }

    public void Dispose()
    {
        NpgsqlConnection.ClearAllPools();
        Execute($"{Server}; database=raltevex;user id=django", $"drop database {_name} with (force)");
    }
}
