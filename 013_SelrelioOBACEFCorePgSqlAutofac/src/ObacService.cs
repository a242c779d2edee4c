using Selrelio.OBAC.Core;
using Selrelio.OBAC.Core.Config;
using Selrelio.OBAC.Core.Config.Impl;

namespace Selrelio.OBAC.EFCore
{
    /// <summary>
    /// Each LoadConfiguration builds a new configuration (with its own cache) over the store.
    /// </summary>
    public class ObacService : IObacService
    {
        private readonly IObacConfigurationStore _store;

        public ObacService(IObacConfigurationStore store)
        {
            _store = store;
        }

        public IObacConfiguration LoadConfiguration()
        {
            return new ObacConfigurationImpl(_store);
        }
    }
}
