using System.Reflection;
using System.Xml.Linq;
using Vallalin.Common.Services.Config;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Mapping.Attributes;

namespace Vallalin.Dal.DB;

public class DbContext : IDisposable
{
    private readonly ISessionFactory _sessionFactory;

    public DbContext(DbProperties dbProperties)
    {
        // Mappings are produced from the attributes on the types in this assembly. Validation
        // makes a bad mapping fail here, at startup, rather than at query time.
        var cfg = new Configuration();

        HbmSerializer.Default.Validate = true;
        var stream = HbmSerializer.Default.Serialize(Assembly.GetExecutingAssembly());
        // Entities leave the repositories detached and callers read their associations (host.Model,
        // model.HostType...), so no class is proxied: many-to-one references load with their owner.
        // Collections keep their own lazy setting.
        var mapping = XDocument.Load(stream);
        mapping.Root!.SetAttributeValue("default-lazy", "false");
        // The tables are in the database DbProperties names; a catalog (database) named in an
        // entity would make PostgreSQL refuse its queries in any other database.
        mapping.Descendants().Attributes("catalog").Remove();
        cfg.AddXml(mapping.ToString());

        cfg.Properties.Add("connection.provider", "NHibernate.Connection.DriverConnectionProvider");
        cfg.Properties.Add("dialect", "NHibernate.Dialect.PostgreSQLDialect");
        cfg.Properties.Add("connection.driver_class", "NHibernate.Driver.NpgsqlDriver");
        cfg.Properties.Add("connection.connection_string", dbProperties.ToConnectionString());
        cfg.Properties.Add("show_sql", "false");

        // Building the session factory is costly, so one context is meant to serve many sessions.
        // Disposing the context closes the factory.
        _sessionFactory = cfg.BuildSessionFactory();
    }

    public ISession OpenSession()
    {
        return _sessionFactory.OpenSession();
    }

    public IStatelessSession OpenStatelessSession()
    {
        return _sessionFactory.OpenStatelessSession();
    }

    public void Dispose()
    {
        _sessionFactory?.Dispose();
    }

    /// <summary>
    /// Clears cached query results held by this factory.
    /// </summary>
    public async Task EvictQuerries()
    {
        await _sessionFactory.EvictQueriesAsync();
    }
}
