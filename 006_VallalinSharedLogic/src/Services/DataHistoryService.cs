/*
 * Stores numeric history readings for a host and picks the sampling interval for plot queries.
 * UpdateHistory loads the host and its profile and indexes the profile's tag parameters by id.
 * GetHistory then filters and converts the state values, which the device profile service has
 * already mapped to database ids, before one batched insert. AddHistory takes an agent upload
 * instead and matches each parameter to its variable itself. GetPlotData turns the requested range
 * into a per-point interval of at least MinHistoryDataIntervalInSec seconds before querying the
 * repository.
 */
using Vallalin.Common.ApiModels;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.DB.Enums;
using Vallalin.Dal.Repositories.DataHistory;
using Vallalin.Dal.Repositories.DeviceProfile;
using Vallalin.Dal.Repositories.Host;
using Vallalin.Inventory.Data.State;
using log4net;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ValueType = Vallalin.Common.Enums.ValueType;
using Arm = QuasaVo.Processor.State;

namespace Vallalin.SharedLogic.Services
{
  public class DataHistoryService
  {
    /// <summary>
    /// Read once when the type is initialised; a missing key gives 600, while a value that is not
    /// an integer makes int.Parse throw during type initialisation.
    /// </summary>
    private static readonly int MinHistoryDataIntervalInSec = ConfigurationManager.AppSettings["MinHistoryDataIntervalInSec"] != null ? int.Parse(ConfigurationManager.AppSettings["MinHistoryDataIntervalInSec"]) : 600; // default 10 min
    private readonly DataHistoryRepository _dataHistoryRepository;
    private readonly IHostRepository _hostRepository;
    private readonly IDeviceProfileRepository _deviceProfileRepository;
    private readonly DeviceProfileService _deviceProfileService;
    private readonly ILog _log = LogManager.GetLogger(typeof(DataHistoryService));

    public DataHistoryService(DataHistoryRepository dataHistoryRepository, IHostRepository hostRepository, IDeviceProfileRepository deviceProfileRepository, DeviceProfileService deviceProfileService)
    {
      _dataHistoryRepository = dataHistoryRepository;
      _hostRepository = hostRepository;
      _deviceProfileRepository = deviceProfileRepository;
      _deviceProfileService = deviceProfileService;
    }

    public async Task UpdateHistory(int hostId, StateInfo data)
    {
      // An unknown host ends the call quietly with nothing written or logged, unlike a missing
      // profile below.
      var host = await _hostRepository.FindOne(hostId);
      if (host == null)
      {
        return;
      }

      // Taken once before the awaits, so every row from this upload carries the same timestamp.
      var utcNow = DateTime.UtcNow;

      _log.Info($"About to add UNIVERSAL data for host/model: {hostId}/{host.Model.Id}");

      var profile = await _deviceProfileRepository.FindOne(host.ProfileId);
      if (profile == null)
      {
        _log.Error($"Profile with id {host.ProfileId} not found");
        return;
      }

      var parameterEntities = await _deviceProfileService.GetParametersByHost(profile, hostId, Nature.Tag);
      // GetHistory looks values up by parameter id through this dictionary; duplicate ids would
      // make ToDictionary throw.
      var parameters = parameterEntities.ToDictionary(entity => entity.Id, entity => entity);

      var history = await GetHistory(data, host, parameters, utcNow);

      await _dataHistoryRepository.AddHistoryBatched(history);
    }

    /// <summary>
    /// An agent upload's readings: one row per parameter with a numeric or boolean value (true is
    /// 1), keyed by the agent parameter's id; values that do not parse are left out.
    /// </summary>
    public async Task AddHistory(int hostId, Arm.StateInfo state, IList<ParameterEntity> parameters, IList<VariableEntity> variables)
    {
      var utcNow = DateTime.UtcNow;
      var history = new List<DataHistory>();
      foreach (var parameter in parameters)
      {
        var variable = variables.FirstOrDefault(x => x.Id == parameter.VariableId);
        // A parameter whose VariableId matches no variable gets null data and is skipped by the
        // null check below.
        var data = variable == null ? null : Arm.StateInfoExtension.GetVariable(state, variable.GlobalUniqueId, parameter.Index);
        var value = data?.Value?.ToString();
        if (value == null)
        {
          continue;
        }

        // Invariant culture fixes '.' as the decimal separator, so "3.25" from a Float reading
        // becomes 3.25; text that does not parse adds no row.
        if (data.Type is ValueType.Int or ValueType.Float or ValueType.Number
            && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
        {
          history.Add(new DataHistory(hostId, parameter.Id, utcNow, number));
        }
        else if (data.Type == ValueType.Bool && bool.TryParse(value, out var flag))
        {
          history.Add(new DataHistory(hostId, parameter.Id, utcNow, flag ? 1 : 0));
        }
      }

      await _dataHistoryRepository.AddHistoryBatched(history);
    }

    /// <summary>
    /// Keeps only keys that are tag parameters of the host's profile and have a non-null Int, Float,
    /// Numeric or Boolean value; Boolean becomes 1 or 0.
    /// </summary>
    private async Task<IEnumerable<DataHistory>> GetHistory(StateInfo data, HostEntity host, Dictionary<long, DeviceModelParameterEntity> parameters, DateTime utcNow)
    {
      var history = new List<DataHistory>();

      var dataAsDbIdMap = await _deviceProfileService.GetBlocksDataAsDbIdMap(host, data);
      foreach (var key in dataAsDbIdMap.Keys)
      {
        // State keys that are not tag parameters of the host's profile are dropped here.
        if (!parameters.TryGetValue(key, out var parameter))
        {
          continue;
        }

        if (dataAsDbIdMap[key].Value == null)
        {
          continue;
        }

        if (parameter == null)
        {
          continue;
        }
        double? val = null;
        if (dataAsDbIdMap[key].Type is ValueType.Int or ValueType.Float or ValueType.Numeric || dataAsDbIdMap[key].Type == ValueType.Boolean)
        {
          val = Convert.ToDouble(dataAsDbIdMap[key].Value);
        }

        if (val.HasValue)
        {
          history.Add(new DataHistory(host.Id, parameter.Id, utcNow, val.Value));
        }
      }

      return history;
    }

    public async Task<IDictionary<long, IList<DataPoint>>> GetPlotData(ISet<long> parameterIds, int hostId, DateTime from, DateTime to, int maxPoints)
    {
      // Example: a 24-hour range (86,400 s) with maxPoints 100 gives 864 s, while maxPoints 1000
      // gives 86 s, which is raised to the configured minimum (600 by default).
      var sec = CalcInterval(in from, in to, maxPoints);

      var result = await _dataHistoryRepository.GetPlotData(parameterIds, hostId, from, to, maxPoints, sec);

      return result;
    }

    private int CalcInterval(in DateTime from, in DateTime to, int maxPoints)
    {
      // Abs gives a reversed range the same interval as the forward one.
      var dif = Math.Abs((to - from).TotalMilliseconds);
      // The cast truncates toward zero, so 86.4 s becomes 86.
      int sec = (int)(dif / 1000 / maxPoints);

      if (sec < MinHistoryDataIntervalInSec)
        sec = MinHistoryDataIntervalInSec;

      return sec;
    }
  }
}
