/*
 * Cached repositories expose channel names tied to cache invalidation and a ClearCache method
 * taking a nullable string.
 */
namespace Vallalin.Dal.Repositories;

public interface IRepositoryCached
{
    IEnumerable<string> InvalidationChannels { get; }
    void ClearCache(string? ignored);
}
