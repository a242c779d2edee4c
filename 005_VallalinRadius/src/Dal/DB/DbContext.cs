/*
 * Builds one NHibernate session factory for a PostgreSQL database through the Npgsql driver, with
 * mappings taken from the fluent maps in this assembly, and hands out sessions from it. The
 * connection string comes from the injected configuration. The factory lives as long as this
 * object and is released by Dispose.
 */
using System;
using FluentNHibernate.Cfg;
using FluentNHibernate.Cfg.Db;
using NHibernate;
using NHibernate.Cfg;

namespace Vallalin.Radius.Dal.DB
{
    public class DbContext : IDisposable
    {
        private readonly ISessionFactory _sessionFactory;

        public DbContext(Config.DbConfiguration dbConfiguration)
        {
            if (dbConfiguration == null)
            {
                throw new ArgumentNullException(nameof(dbConfiguration));
            }

            var connectionString = dbConfiguration.GetConnectionString();

            var nhConfig = new Configuration();
            nhConfig.Properties.Add("connection.provider", "NHibernate.Connection.DriverConnectionProvider");
            nhConfig.Properties.Add("dialect", "NHibernate.Dialect.PostgreSQLDialect");
            nhConfig.Properties.Add("connection.driver_class", "NHibernate.Driver.NpgsqlDriver");
            nhConfig.Properties.Add("connection.connection_string", connectionString);
            nhConfig.Properties.Add("show_sql", "false");

            var config = Fluently.Configure(nhConfig)
                .Mappings(m => m.FluentMappings.AddFromAssemblyOf<DbContext>());

            // Building the factory is the costly step and happens once here, so a mapping or
            // configuration error surfaces as an exception from the constructor.
            _sessionFactory = config.BuildSessionFactory();
        }

        public ISession OpenSession()
        {
            return _sessionFactory.OpenSession();
        }

        public void Dispose()
        {
            _sessionFactory?.Dispose();
        }
    }
}
