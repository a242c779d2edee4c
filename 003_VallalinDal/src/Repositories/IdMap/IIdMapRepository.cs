/*
 * Maps a numeric id plus a type id to a global unique string and back, deletes mappings, and
 * reports the largest numeric id per type.
 */
using Vallalin.Dal.DB.Entities;

namespace Vallalin.Dal.Repositories.IdMap;

public interface IIdMapRepository
{
    Task<IdMapEntity> GetAsync(long numericId, int typeId);

    Task<IdMapEntity> GetAsync(string globalUniqueId);

    Task AddAsync(long numericId, int typeId, string globalUniqueId);

    Task DeleteAsync(long numericId, int typeId);

    Task<long> GetMaxNumericIdAsync(int typeId);

    Task DeleteAll();
}
