/*
 * Declares asynchronous storage operations for warranty entities: saving one entity or a list,
 * finding one by id, and deleting all.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Vallalin.Dal.DB.Entities;

namespace Vallalin.Dal.Repositories.Warranty;

public interface IWarrantyRepository
{
    Task SaveAsync(WarrantyEntity entity);
    Task SaveAsync(List<WarrantyEntity> entities);
    Task<WarrantyEntity> FindOne(int warrantyId);
    Task DeleteAll();
}
