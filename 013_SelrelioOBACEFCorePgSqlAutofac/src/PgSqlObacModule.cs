/*
 * Wires OBAC into an Autofac container: the service, an optional PostgreSQL context factory, and a
 * configuration store obtained from ConfigurationFactory.CreateStore.
 */
using Autofac;
using Selrelio.OBAC.Core;
using Selrelio.OBAC.Core.Config;
using Selrelio.OBAC.EFCore;

namespace Selrelio.OBAC.EFCore.PgSql.Autofac
{
    public class PgSqlObacModule : Module
    {
        private readonly bool _useOwnContextFactory;

        /// <summary>
        /// useOwnContextFactory = false (default): PgSqlObacContextFactory registered as IObacDbContextFactory.
        /// useOwnContextFactory = true: you register your own IObacDbContextFactory in the host.
        /// </summary>
        public PgSqlObacModule(bool useOwnContextFactory = false)
        {
            _useOwnContextFactory = useOwnContextFactory;
        }

        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<ObacService>().As<IObacService>();
            // When the flag is true, nothing is registered for IObacDbContextFactory here, so the
            // host must register it.
            if (!_useOwnContextFactory)
                builder.RegisterType<PgSqlObacContextFactory>().As<IObacDbContextFactory>();

            builder.RegisterType<ConfigurationFactory>();
            // With Autofac's default per-dependency lifetime, every resolve calls CreateStore
            // again and returns a new store.
            builder.Register(c => c.Resolve<ConfigurationFactory>().CreateStore()).As<IObacConfigurationStore>();
        }
    }
}
