/*
 * Device model store: lookup by id, update, raw JSON per model, full listing, a software check,
 * the largest id, and delete all.
 */
using Vallalin.Dal.DB.Entities;

namespace Vallalin.Dal.Repositories.DeviceModel;

public interface IDeviceModelRepository
{
    Task<DeviceModelEntity> FindOne(long id);
    Task UpdateModel(DeviceModelEntity model);
    Task<string> GetModelJson(long modelId);
    Task<IEnumerable<DeviceModelEntity>> GetAllAsync();
    Task<bool> HasSoftware();
    Task<long> GetMaxIdAsync();
    Task DeleteAll();
}
