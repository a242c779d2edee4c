using Selrelio.OBAC.Core.Config;

namespace Selrelio.OBAC.EFCore
{
    public class ConfigurationFactory
    {
        private readonly IObacDbContextFactory _contextFactory;

        public ConfigurationFactory(IObacDbContextFactory contextFactory)
        {
            _contextFactory = contextFactory;
        }

        /// <summary>
        /// Each call gives a new store; all of them share the one context factory.
        /// </summary>
        public IObacConfigurationStore CreateStore()
        {
            return new EfObacConfigurationStore(_contextFactory);
        }
    }
}
