using System.Collections.Generic;

namespace Selrelio.OBAC.Core.Hierarchy
{
    /// <summary>
    /// A node of the catalog tree; when InheritParentPermissions is set, grants on the parent
    /// count for it too.
    /// </summary>
    public interface ICatalog : IEntry
    {
        ICatalog Parent { get; }
        IList<ICatalog> Children { get; }
        IList<IObject> Objects { get; }
        bool InheritParentPermissions { get; }
    }
}
