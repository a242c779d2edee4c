/*
 * License records keyed by string id: save a value, list all, delete one returning it, or delete
 * all.
 */
using Vallalin.Dal.DB.Entities;

namespace Vallalin.Dal.Repositories.License;

public interface ILicenseRepository
{
    Task Save(string id, string value);

    Task<IList<LicenseEntity>> GetAll();

    Task DeleteAll();

    Task<LicenseEntity> Delete(string id);
}
