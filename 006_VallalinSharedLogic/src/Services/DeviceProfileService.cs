/*
 * Resolves a host's device profile and reads profile data for that host: parameter lists filtered
 * by nature from the database, and a map of live variable state keyed by parameter id. Profile
 * lookups walk blocks, then API variables, then per-host parameters, with one sequential
 * repository call per block and per matching variable. GetDynamicParametersByHostId goes through
 * GetByHostId, so a missing host or profile ends in a logged ApplicationException. The state map
 * uses a supplied StateInfo or, failing that, the host's state JSON from Redis.
 */
using System.Data;
using Vallalin.Common.ApiModels.DeviceModelParameter;
using Vallalin.Common.Extensions;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.DB.Enums;
using Vallalin.Dal.Redis.Repositories;
using Vallalin.Dal.Repositories.DeviceProfile;
using Vallalin.Dal.Repositories.Host;
using Vallalin.Inventory.Data.State;
using Newtonsoft.Json.Linq;
using log4net;
using Vallalin.SharedLogic.Extensions;

namespace Vallalin.SharedLogic.Services;

public class DeviceProfileService
{
    private readonly IDeviceProfileRepository _deviceProfileRepository;
    private readonly StateJsonRedisRepository _stateJsonRedisRepository;
    private readonly IHostRepository _hostRepository;
    private ILog _log = LogManager.GetLogger(typeof(DeviceProfileService));

    public DeviceProfileService(IDeviceProfileRepository deviceProfileRepository, StateJsonRedisRepository stateJsonRedisRepository, IHostRepository hostRepository)
    {
        _deviceProfileRepository = deviceProfileRepository;
        _stateJsonRedisRepository = stateJsonRedisRepository;
        _hostRepository = hostRepository;
    }

    /// <summary>
    /// Gathers the host's parameters for every API variable of the requested nature across all
    /// blocks of the given profile; no blocks or no matches yields an empty list.
    /// </summary>
    public async Task<IList<DeviceModelParameterEntity>> GetParametersByHost(DeviceProfileEntity prof, int hostId, Nature nature)
    {
        var paramList = new List<DeviceModelParameterEntity>();

        var blocks = await _deviceProfileRepository.GetBlocksByProfileId(prof.Id);

        foreach (var block in blocks)
        {
            var variables = await _deviceProfileRepository.GetApiVariablesFromBlock(block.Id);

            foreach (var variable in variables)
            {
                if (variable.GetNature() == nature)
                {
                    var parameters =
                        await _deviceProfileRepository.GetAllParametersFromApiVariable(variable.Id, hostId);

                    paramList.AddRange(parameters);
                }
            }
        }

        return paramList;
    }

    /// <summary>
    /// Same walk as GetParametersByHost, fixed to Nature.Dynamic, with the profile taken from the
    /// host; each parameter is converted together with its variable and block.
    /// </summary>
    public async Task<IList<DynamicParameterModel>> GetDynamicParametersByHostId(int hostId)
    {
        var paramList = new List<DynamicParameterModel>();
      
        var profile = await GetByHostId(hostId);
        var blocks = await _deviceProfileRepository.GetBlocksByProfileId(profile.Id);

        foreach (var block in blocks)
        {
            var variables = await _deviceProfileRepository.GetApiVariablesFromBlock(block.Id);
            var dyn_vars = variables.Where(x => x.GetNature().Equals(Nature.Dynamic));

            foreach (var variable in dyn_vars)
            {
                var parameters = await _deviceProfileRepository.GetAllParametersFromApiVariable(variable.Id, hostId);
                paramList.AddRange(parameters.Select(x => x.ToModel(variable, block)));
            }
        }

        return paramList;
    }

    /// <summary>
    /// Two-step lookup where the host row supplies ProfileId; for example, host 7 pointing at
    /// missing profile 12 logs and throws "Profile with id 12 not found".
    /// </summary>
    public async Task<DeviceProfileEntity> GetByHostId(int hostId)
    {
        var host = await _hostRepository.FindOne(hostId);
        if (host == null)
        {
            var errText = $"Could not find host with id:{hostId}";
            _log.Error(errText);
            throw new ApplicationException(errText);
        }

        var profile = await _deviceProfileRepository.FindOne(host.ProfileId);
        if (profile == null)
        {
            var errText = $"Profile with id {host.ProfileId} not found";
            _log.Error(errText);
            throw new ApplicationException(errText);
        }

        return profile;
    }

    /// <summary>
    /// Builds a parameter-id to variable-state map, taking only blocks whose summary has
    /// MayBeProcessed set; passing stateInfo skips the Redis read.
    /// </summary>
    public async Task<Dictionary<long, VariableStateInfo>> GetBlocksDataAsDbIdMap(HostEntity host, StateInfo? stateInfo = null)
    {
        if (stateInfo == null)
        {
            var json = await _stateJsonRedisRepository.GetStateJson(host.Id);
            stateInfo = StateInfo.FromJson(json, false);
        }

        // Object blocks are scanned before list blocks; where parameter ids repeat, AddOrUpdate
        // settles which entry remains.
        var data = new Dictionary<long, VariableStateInfo>();

        foreach (var objectBlock in stateInfo.ObjectBlocks)
        {
            if (objectBlock.Summary.Internal.MayBeProcessed)
            {
                foreach (var variable in objectBlock.Variables)
                {
                    // Static (configuration) variables count when they have a parameter id, so CreateConfiguration
                    // finds their values; ParameterId.Value throws if a non-static variable has none.
                    if (variable.Internal.Nature != Nature.Static || variable.Internal.ParameterId.HasValue)
                        data.AddOrUpdate(variable.Internal.ParameterId.Value, variable);
                }
            }
        }

        // Variables from every item of a processable list block land in the same flat map,
        // distinguished only by parameter id.
        foreach (var listBlock in stateInfo.ListBlocks.Where(x => x.Summary.Internal.MayBeProcessed))
        {
            foreach (var listBlockItem in listBlock.Items)
            {
                foreach (var variable in listBlockItem.Variables)
                {
                    if (variable.Internal.Nature != Nature.Static || variable.Internal.ParameterId.HasValue)
                        data.AddOrUpdate(variable.Internal.ParameterId.Value, variable);
                }
            }
        }

        return data;
    }

    /// <summary>
    /// Unlike GetByHostId, an unknown id gives null rather than a log entry and an exception.
    /// </summary>
    public Task<DeviceProfileEntity?> GetById(int profileId)
    {
        return _deviceProfileRepository.FindOne(profileId);
    }
}
