/*
 * Holds database connection settings and turns them through GetConnectionString into one
 * semicolon-separated key=value string.
 */
namespace Vallalin.Radius.Config;

public class DbConfiguration
{
    public string? PgHost { get; set; }
    public int PgPort { get; set; } = 5432;
    public string? PgDatabase { get; set; }
    public string? PgUser { get; set; }
    public string? PgPassword { get; set; }
    public int MaxConnectionPoolSize { get; set; } = 0;
    public int Timeout { get; set; }
    
    /// <summary>
    /// A null property interpolates as nothing, so an unset PgHost gives "server=;".
    /// </summary>
    public string GetConnectionString() =>
        $"server={PgHost}; port={PgPort}; database={PgDatabase};user id={PgUser};password={PgPassword};MaxPoolSize={MaxConnectionPoolSize};Timeout={Timeout}";
}
