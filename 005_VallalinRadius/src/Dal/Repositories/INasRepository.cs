/*
 * Declares asynchronous persistence for NasEntity rows: single and batch save, lookup by short
 * name, single and bulk delete, and listing. Each call takes an optional cancellation token.
 */
using Vallalin.Radius.Dal.DB.Entities;

namespace Vallalin.Radius.Dal.Repositories;

public interface INasRepository
{
    public Task SaveAsync(NasEntity entity, CancellationToken cancellationToken = default);
    public Task SaveAsync(NasEntity[] entities, CancellationToken cancellationToken = default);
    /// <summary>
    /// Resolves a single NasEntity from its short name.
    /// </summary>
    public Task<NasEntity> LoadByShortNameAsync(string shortname, CancellationToken cancellationToken = default);
    public Task DeleteAsync(NasEntity entity, CancellationToken cancellationToken = default);
    public Task DeleteAllAsync(CancellationToken cancellationToken = default);
    public Task<List<NasEntity>> GetAllAsync(CancellationToken cancellationToken = default);
}
