/*
 * Declares asynchronous persistence for RadCheckEntity rows: single and batch save, lookup by user
 * name, single and bulk delete, and listing. Each call takes an optional cancellation token.
 */
using Vallalin.Radius.Dal.DB.Entities;

namespace Vallalin.Radius.Dal.Repositories;

public interface IRadCheckRepository
{
    public Task SaveAsync(RadCheckEntity entity, CancellationToken cancellationToken = default);
    public Task SaveAsync(RadCheckEntity[] entities, CancellationToken cancellationToken = default);
    /// <summary>
    /// Yields one entity per user name, although the radcheck map puts no uniqueness rule on
    /// username.
    /// </summary>
    public Task<RadCheckEntity> LoadByUserNameAsync(string username, CancellationToken cancellationToken = default);
    public Task DeleteAsync(RadCheckEntity entity, CancellationToken cancellationToken = default);
    public Task DeleteAllAsync(CancellationToken cancellationToken = default);
    public Task<List<RadCheckEntity>> GetAllAsync(CancellationToken cancellationToken = default);
}
