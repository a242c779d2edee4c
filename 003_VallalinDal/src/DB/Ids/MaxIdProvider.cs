/*
 * Finds the largest id in use for models, profiles, blocks and variables. For each kind it takes
 * the greater of the maximum from that kind's repository and the largest numeric id the id map
 * records for the matching entity type. The eight queries run one after another, each awaited
 * before the next starts, and the four results come back in a MaxId.
 */
using System;
using System.Threading.Tasks;
using Vallalin.Dal.Repositories.DeviceModel;
using Vallalin.Dal.Repositories.DeviceProfile;
using Vallalin.Dal.Repositories.IdMap;

namespace Vallalin.Dal.DB.Ids;

public class MaxIdProvider
{
    private readonly IDeviceModelRepository _deviceModelRepository;
    private readonly IDeviceProfileRepository _deviceProfileRepository;
    private readonly IIdMapRepository _idMapRepository;

    public MaxIdProvider(
        IDeviceModelRepository deviceModelRepository,
        IDeviceProfileRepository deviceProfileRepository,
        IIdMapRepository idMapRepository
    )
    {
        _deviceModelRepository = deviceModelRepository;
        _deviceProfileRepository = deviceProfileRepository;
        _idMapRepository = idMapRepository;
    }

    public async Task<MaxId> GetMaxId()
    {
        // ConfigureAwait(false) lets each continuation run without returning to the caller's
        // synchronization context.
        var maxModelId = await _deviceModelRepository.GetMaxIdAsync().ConfigureAwait(false);
        var maxProfileId = await _deviceProfileRepository.GetProfileMaxIdAsync().ConfigureAwait(false);
        var maxBlockId = await _deviceProfileRepository.GetBlockMaxIdAsync().ConfigureAwait(false);
        var maxVariableId = await _deviceProfileRepository.GetVariableMaxIdAsync().ConfigureAwait(false);
        // The id map is consulted too, so that an id recorded there counts even if no row in the
        // main tables holds it.
        var maxModelMapId = await _idMapRepository.GetMaxNumericIdAsync(Common.Types.EntityTypeId.Model).ConfigureAwait(false);
        var maxProfileMapId = await _idMapRepository.GetMaxNumericIdAsync(Common.Types.EntityTypeId.Profile).ConfigureAwait(false);
        var maxBlockMapId = await _idMapRepository.GetMaxNumericIdAsync(Common.Types.EntityTypeId.Block).ConfigureAwait(false);
        var maxVariableMapId = await _idMapRepository.GetMaxNumericIdAsync(Common.Types.EntityTypeId.Variable).ConfigureAwait(false);


        // Example: a model table maximum of 40 and a mapped numeric model id of 57 give ModelId
        // 57.
        return new MaxId(
            Math.Max(maxModelId, maxModelMapId),
            Math.Max(maxProfileId, maxProfileMapId),
            Math.Max(maxBlockId, maxBlockMapId),
            Math.Max(maxVariableId, maxVariableMapId)
            );
    }
}
