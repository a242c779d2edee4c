/*
 * Lists a host's static configuration parameters as ConfigurationParameterModel objects. It loads
 * the host, asks CoreService for its parameters of Nature.Static, and then looks up each
 * parameter's API variable to fill in the type, code and display name. An unknown host id throws
 * VallalinNotFoundException.
 */
using System.Collections.Generic;
using System.Numerics;
using System.Threading.Tasks;
using Vallalin.Common.ApiModels;
using Vallalin.Common.Exceptions;
using Vallalin.Common.Types;
using Vallalin.Dal.DB.Enums;
using Vallalin.Dal.Repositories.DeviceProfile;

namespace Vallalin.SharedLogic.Services;

public class ConfigurationParameterService
{
    private readonly CoreService _coreService;
    private readonly HostService _hostService;
    private readonly IDeviceProfileRepository _deviceProfileRepository;

    public ConfigurationParameterService(
        CoreService coreService, 
        HostService hostService,
        IDeviceProfileRepository deviceProfileRepository
        )
    {
        _coreService = coreService;
        _hostService = hostService;
        _deviceProfileRepository = deviceProfileRepository;
    }

    public async Task<IList<ConfigurationParameterModel>> GetParametersByHostId(int hostId)
    {
        var host = await _hostService.GetHostById(hostId);
        if (host != null)
        {
            var parameters = await _coreService.GetAllParametersFromHost(host, Nature.Static);
            var result = new List<ConfigurationParameterModel>();
            foreach (var parameter in parameters)
            {
                // Makes one repository lookup per parameter, awaited in sequence, so the results
                // keep CoreService's order.
                var apiVariable = await _deviceProfileRepository.GetApiVariableById(parameter.VariableId);
                // Code and Name get a suffix only for indexed parameters. A variable named "fan"
                // with description "Fan speed" and index 2 gives Code "fan_2" and Name "Fan speed
                // (2)"; without an index they stay "fan" and "Fan speed". wrongValueThreshold is
                // always 1.
                var confParameter = new ConfigurationParameterModel()
                {
                    wrongValueThreshold = 1,
                    Id = parameter.Id,
                    VariableId = apiVariable.Id,
                    type = apiVariable.Type,
                    Code = apiVariable.Name + (parameter.Index.HasValue ? "_" + parameter.Index.ToString() : ""),
                    Name = apiVariable.Description + (parameter.Index.HasValue ? " (" + parameter.Index.Value.ToString() + ")" : "")
                };
                
                result.Add(confParameter);
            }

            return result;
        }
        else
        {
            throw new VallalinNotFoundException($"Host with id={hostId} not found"); 
        }
    }
}
