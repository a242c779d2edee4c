/*
 * Device model images are looked up by model id and DeviceImageKind, one entity per call;
 * CreateOrUpdate writes an image and returns an entity, DeleteAll clears them.
 */
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.DB.Enums;

namespace Vallalin.Dal.Repositories.DeviceModelImage;

public interface IDeviceModelImageRepository
{
    Task<DeviceModelImageEntity> Get(long deviceModelId, DeviceImageKind kind);

    Task<DeviceModelImageEntity> CreateOrUpdate(
        DeviceModelImageEntity deviceModelImage);

    Task DeleteAll();
}
