/*
 * Lists the attribute entities of one device model id.
 */
using Vallalin.Dal.DB.Entities;

namespace Vallalin.Dal.Repositories.DeviceModelAttribute;

public interface IDeviceModelAttributeRepository
{
    Task<List<DeviceModelAttributeEntity>> GetAllByModel(long deviceModelId);
}
