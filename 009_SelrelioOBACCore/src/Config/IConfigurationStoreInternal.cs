using Selrelio.OBAC.Core.Config.Impl;

namespace Selrelio.OBAC.Core.Config
{
    /// <summary>
    /// Registration of runtime entity types, kept apart from the public configuration API.
    /// </summary>
    public interface IConfigurationStoreInternal
    {
        void RegisterRuntimeObjectType(ObjectInfo objectInfo);
    }
}
