/*
 * Holds a profile and its device model parameters, plus three lookups that BuildMaps derives from
 * them: parameters by id, parameters grouped by variable id, and variable infos by id. Profile and
 * DeviceModelParameters must be set first, and the map fields stay null until BuildMaps runs.
 */
using System.Collections.Immutable;
using Vallalin.Common.Profile;
using Vallalin.Dal.DB.Entities;

namespace Vallalin.Dal.DB;

public class ProfileMetadata
{
    public ProfileInfo Profile;

    public ImmutableList<DeviceModelParameterEntity> DeviceModelParameters;

    public ImmutableDictionary<long, DeviceModelParameterEntity> DeviceModelParameterMap;

    public ImmutableDictionary<int, List<DeviceModelParameterEntity>> VariableParameterMap;

    public ImmutableDictionary<int, VariableInfo> VariableInfoMap;

    public void BuildMaps()
    {
        // Two parameters with the same Id make this throw ArgumentException.
        DeviceModelParameterMap = DeviceModelParameters.ToImmutableDictionary(k => k.Id);
        // Variables without an id are left out of both variable maps.
        var variableInfos = Profile.AllVariables.Where(v => v.Id != null).ToList();
        // Every variable starts with an empty list, so variables with no parameters still have an
        // entry: variables 1 and 2 with parameters on 1 and 1 give {1: two items, 2: empty}.
        var variableParameterMap = variableInfos.ToDictionary(k => k.Id.Value,
            _ => new List<DeviceModelParameterEntity>());
        foreach (var deviceModelParameter in DeviceModelParameters)
            variableParameterMap[deviceModelParameter.VariableId].Add(deviceModelParameter);
        VariableParameterMap = variableParameterMap.ToImmutableDictionary();

        VariableInfoMap = variableInfos.ToImmutableDictionary(v => v.Id.Value);
    }
}
