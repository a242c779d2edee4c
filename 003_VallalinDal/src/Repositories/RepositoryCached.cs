/*
 * Gives cached repositories a default that lists no invalidation channels and whose ClearCache
 * does nothing.
 */
using System.Collections.Generic;

namespace Vallalin.Dal.Repositories;

public abstract class RepositoryCached : IRepositoryCached
{
    public virtual IEnumerable<string> InvalidationChannels => new string[0];

    public virtual void ClearCache(string ignored)
    {
    }
}
