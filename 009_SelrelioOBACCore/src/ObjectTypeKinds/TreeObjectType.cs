using Selrelio.OBAC.Core.Config;

namespace Selrelio.OBAC.Core.ObjectTypeKinds
{
    /// <summary>
    /// Object types whose objects form a tree. ObacConfigurationImpl builds it but does not
    /// register it for lookup, so it has no behaviour yet.
    /// </summary>
    public class TreeObjectType
    {
        private readonly IObacConfigurationStore _store;

        public TreeObjectType(IObacConfigurationStore store)
        {
            _store = store;
        }
    }
}
