/*
 * Registers the radius database access and services with Autofac. Database settings come from
 * environment variables and pool size and timeout from app settings, each falling back to a
 * built-in default when unset; the radius server address and secret come from app settings the
 * same way. The configuration and DbContext are single shared instances, while repositories and
 * services, registered without a lifetime, get a new instance per resolve.
 */
using System;
using System.Configuration;
using Autofac;
using Vallalin.Radius.Config;
using Vallalin.Radius.Dal.DB;
using Vallalin.Radius.Dal.Repositories;
using Vallalin.Radius.Services;

namespace Vallalin.Radius
{
    public class RadiusModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            RegisterDatabase(builder);
            RegisterServices(builder);
        }

        private void RegisterDatabase(ContainerBuilder builder)
        {
            // Missing keys fall back to 300 and 30; a present but non-numeric value makes
            // int.Parse throw a FormatException while the container is being built.
            var maxConnectionPoolSize = ConfigurationManager.AppSettings["RadiusDbMaxConnectionPoolSize"] != null
                ? int.Parse(ConfigurationManager.AppSettings["RadiusDbMaxConnectionPoolSize"])
                : 300;

            var timeout = ConfigurationManager.AppSettings["RadiusDbTimeOut"] != null
                ? int.Parse(ConfigurationManager.AppSettings["RadiusDbTimeOut"])
                : 30;

            var dbConfiguration = new DbConfiguration
            {
                PgHost = Environment.GetEnvironmentVariable("PG_HOST") ?? "127.0.0.1",
                PgDatabase = Environment.GetEnvironmentVariable("PG_RADIUS_DATABASE") ?? "radius",
                PgPort = Environment.GetEnvironmentVariable("PG_PORT") == null
                    ? 5432
                    : int.Parse(Environment.GetEnvironmentVariable("PG_PORT")),
                PgUser = Environment.GetEnvironmentVariable("PG_RADIUS_USER") ?? "django",
                PgPassword = Environment.GetEnvironmentVariable("PG_RADIUS_PASSWORD") ?? "<db-password>",
                MaxConnectionPoolSize = maxConnectionPoolSize,
                Timeout = timeout
            };
            builder.RegisterInstance(dbConfiguration).AsSelf().SingleInstance();

            // One DbContext means one session factory shared by every repository for the
            // container's lifetime.
            builder.RegisterType<DbContext>()
                .AsSelf()
                .SingleInstance();

            builder.RegisterType<RadCheckRepository>()
                .As<IRadCheckRepository>();

            builder.RegisterType<NasRepository>()
                .As<INasRepository>();
        }

        private void RegisterServices(ContainerBuilder builder)
        {
            var ipAddress = ConfigurationManager.AppSettings["RadiusServerAddress"] ?? "127.0.0.1:4555";
            var secret = ConfigurationManager.AppSettings["RadiusServerSecret"] ?? "<radius-secret>";
            
            var builder1 = builder.RegisterInstance(new RadiusServerConfiguration
            {
                Secret = secret,
                Address = ipAddress
            });

            builder.RegisterType<RadiusUserChecker>()
                .As<IRadiusUserChecker>();
            builder.RegisterType<RadiusUserProvider>()
                .As<IRadiusUserProvider>();
            builder.RegisterType<RadiusServerConfigurationProvider>()
                .As<IRadiusServerConfigurationProvider>();
        }
    }
}
