/*
 * Device profile store covering a nested chain read through these calls: profiles by device model,
 * API object blocks by profile, API variables by block, and model parameters by variable and host.
 * It also exports profile JSON, reports the largest profile, block and variable ids, and saves,
 * removes or flags parameters in bulk for one host.
 */
using Vallalin.Common.Profile;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;

namespace Vallalin.Dal.Repositories.DeviceProfile;

public interface IDeviceProfileRepository
{
    Task<IList<DeviceProfileEntity>> FindByModelId(long modelId);

    Task<DeviceProfileEntity> FindOne(int profileId);

    Task<ApiObjectBlockEntity> GetApiBlockById(int blockId);

    Task UpdateApiBlock(ApiObjectBlockEntity block);

    Task<IList<ApiObjectBlockEntity>> GetBlocksByProfileId(int profileId);

    Task<ApiVariableEntity> GetApiVariableById(int variableId);

    Task UpdateApiVariable(ApiVariableEntity var);

    Task<HashSet<ApiVariableEntity>> GetApiVariablesFromBlock(int apiObjectBlockId);

    Task<HashSet<DeviceModelParameterEntity>> GetHostParametersFromApiVariable(int variableId, int hostId);

    Task<HashSet<DeviceModelParameterEntity>> GetAllParametersFromApiVariable(int variableId, int hostId);

    Task<string> GetProfileJson(long modelId, int profileId);

    Task<ProfileMetadata> GetProfileMetadataByHost(ProfileInfo profile, int hostId);

    Task<long> GetProfileMaxIdAsync();
    Task<long> GetBlockMaxIdAsync();
    Task<long> GetVariableMaxIdAsync();

    Task SaveParameters(IEnumerable<DeviceModelParameterEntity> parameters);

    /// <summary>
    /// Takes an int key mapped to a set of strings, and the removal applies only to the given host.
    /// </summary>
    Task DeleteParametersFromBlocks(Dictionary<int, HashSet<string>> parametersToBeRemoved, int hostId);

    Task<IList<ApiVariableEntity>> GetApiVariableByIds(ISet<int> varIds);

    /// <summary>
    /// Takes the model id as int, while FindByModelId takes a long.
    /// </summary>
    Task<IList<DeviceProfileEntity>> GetProfilesByModelId(int modelId);

    /// <summary>
    /// Same dictionary shape as DeleteParametersFromBlocks, but the entries are updated with the
    /// given missed flag instead of being removed.
    /// </summary>
    Task ChangeParametersMissed(Dictionary<int, HashSet<string>> parametersToBeChanged, int hostId, bool missed);
}
