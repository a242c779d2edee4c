/*
 * Drains pending uploaded host data in batches and turns each payload into a computed host status.
 * Each row's text is parsed to JSON and run through a per-host pipeline that ensures variables,
 * parameters, configuration, sensors and ranges, actualizes the state and calculates the status.
 * The outcome is written to the host record, its polling status and a Redis state JSON. A map of
 * per-host semaphores serializes work for one host, and the constructor's event subscription drops
 * a host's semaphore when that host is removed.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Vallalin.Common;
using Vallalin.Common.Enums;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Redis.Repositories;
using QuasaVo.Processor.State;
using Vallalin.SharedLogic.Services;
using Vallalin.SharedLogic.Services.HostNotification;
using log4net;
using Newtonsoft.Json.Linq;

namespace QuasaVo.Processor
{
  public class HostDataProcessor : IDisposable
  {
    private readonly HostService _hostService;
    private readonly VariableService _variableService;
    private readonly ParameterService _parameterService;
    private readonly HostConfigurationService _hostConfigurationService;
    private readonly StateJsonActualizationService _stateJsonActualizationService;
    private readonly StatusCalculationService _statusCalculationService;
    private readonly SensorRangeService _sensorRangeService;
    private readonly StateJsonRedisRepository _stateJsonRedisRepository;
    private readonly HostSensorService _hostSensorService;
    private readonly DataHistoryService _dataHistoryService;
    /// <summary>
    /// Keyed by host id, each semaphore has a count of 1, so calls for the same host run one at a
    /// time while different hosts proceed in parallel; entries are created lazily by ProcessData.
    /// </summary>
    private readonly ConcurrentDictionary<int, SemaphoreSlim> _semaphoreSlims = new();

    private static readonly ILog _log = LogManager.GetLogger(typeof(HostDataProcessor));

    public HostDataProcessor(
      StateJsonRedisRepository stateJsonRedisRepository,
      HostService hostService,
      VariableService variableService,
      ParameterService parameterService,
      HostConfigurationService hostConfigurationService,
      StateJsonActualizationService stateJsonActualizationService,
      StatusCalculationService statusCalculationService,
      SensorRangeService sensorRangeService,
      HostSensorService hostSensorService,
      DataHistoryService dataHistoryService,
      HostRedisSubscriptionService hostRedisSubscriptionService)
    {
      _stateJsonRedisRepository = stateJsonRedisRepository;
      _hostService = hostService;
      _variableService = variableService;
      _parameterService = parameterService;
      _hostConfigurationService = hostConfigurationService;
      _stateJsonActualizationService = stateJsonActualizationService;
      _statusCalculationService = statusCalculationService;
      _sensorRangeService = sensorRangeService;
      _hostSensorService = hostSensorService;
      _dataHistoryService = dataHistoryService;

      // Registering here is what lets removed hosts be pruned from the semaphore map.
      hostRedisSubscriptionService.HostActionExecuted += OnHostActionExecuted;
    }

    /// <summary>
    /// The loop stops only after a fetch returns no rows; each handled row is marked processed,
    /// even when its JSON is malformed, so the next fetch moves on.
    /// </summary>
    public async Task ProcessData()
    {
      int unprocessedCount;
      do
      {
        var unprocessed = await _hostService.GetLast10UnprocessedData();
        unprocessedCount = unprocessed.Count;

        _log.Debug($"Found {unprocessed.Count} unprocessed data");

        foreach (var data in unprocessed)
        {
          _log.Debug($"Start processing for ${data.UploadDate} for host {data.Host.Guid}:{data.Host.IpAddress}");
          // A parse failure here is logged and the row is marked processed, so it does not stop
          // the drain.
          JObject objData;
          try
          {
            objData = JObject.Parse(data.Data);
          }
          catch (Exception e)
          {
            _log.Error($"Malformed data for host {data.Host.Guid}:{data.Host.IpAddress}", e);
            await _hostService.MarkDataAsProcessed(data).ConfigureAwait(false);
            continue;
          }
          // An exception escaping this call leaves the loop, and the current row stays unmarked.
          await ProcessData(objData, data.Host);
          _log.Debug($"Saved status {data.Host.State} for host {data.Host.Guid}:{data.Host.IpAddress}");
          await _hostService.MarkDataAsProcessed(data).ConfigureAwait(false);
        }

        // Runs once per batch, including the final empty fetch that ends the loop.
        await _hostService.CheckAgentStatus().ConfigureAwait(false);

      } while (unprocessedCount > 0);
    }
    
    /// <summary>
    /// With recalculate set to true, sensor values, current configuration values and history are
    /// not written, but the host record, polling status and Redis JSON are still saved.
    /// </summary>
    public async Task<StateInfo> ProcessData(JObject objData, HostEntity host, bool recalculate = false)
    {
      // ConcurrentDictionary may invoke the factory more than once under contention, but only one
      // semaphore per key is stored and returned.
      var semaphoreSlim = _semaphoreSlims.GetOrAdd(host.Id, i => new SemaphoreSlim(1, 1));
      try
      {
        await semaphoreSlim.WaitAsync().ConfigureAwait(false);
        // Parsing sits outside the inner try, so a failure here skips the DeviceError fallback and
        // propagates after the semaphore is released.
        var state = StateInfo.FromJson(objData);
        HostStatus hostStatus;
        try
        {
          // Order matters: variables feed parameters, both feed configurations and sensors, and
          // Actualize runs before CalculateStatus so the status is computed from the actualized
          // state.
          var variables = await _variableService.EnsureVariables(state).ConfigureAwait(false);
          var parameters = await _parameterService.EnsureParameters(variables, state).ConfigureAwait(false);
          var hostConfigurations = await _hostConfigurationService.UpdateConfiguration(state, variables, parameters, host.Id).ConfigureAwait(false);
          var hostSensors = await _hostSensorService.EnsureSensors(variables, parameters, host.Id).ConfigureAwait(false);
          var ranges = await _sensorRangeService.EnsureRanges(host.Id, variables).ConfigureAwait(false);
          await _stateJsonActualizationService.Actualize(state, hostConfigurations, variables).ConfigureAwait(false);
          hostStatus = await _statusCalculationService.CalculateStatus(state, host, variables, hostConfigurations, hostSensors, ranges).ConfigureAwait(false);

          if (!recalculate)
          {
            await _hostSensorService.UpdateSensorValues(state, variables, parameters, host.Id).ConfigureAwait(false);
            await _hostConfigurationService.UpdateCurrentValueConfiguration(state, variables, parameters, host.Id).ConfigureAwait(false);
            await _dataHistoryService.AddHistory(host.Id, state, parameters, variables);
          }
        }
        catch (Exception e)
        {
          // Any pipeline failure becomes DeviceError on both the host and the state's monitoring
          // block, so the saves below still happen.
          _log.Error(e);
          hostStatus = HostStatus.DeviceError;
          state.Monitoring.DeviceStatus = hostStatus;
        }

        // The "G" format stores the enum name, e.g. HostStatus.DeviceError becomes "DeviceError".
        host.State = hostStatus.ToString("G");
        // Records the time of processing in UTC, not the upload date of the data.
        host.LastMetrics = DateTime.UtcNow;

        await _hostService.Save(host).ConfigureAwait(false);
        await _hostService.SetHostPollingStatus(host, hostStatus, null, null).ConfigureAwait(false);

        // Serialized after the pipeline, so Redis receives the actualized state including any
        // DeviceError status.
        var res = state.ToJson();
        await _stateJsonRedisRepository.SaveSafe(host.Id, res).ConfigureAwait(false);
        return state;
      }
      finally
      {
        // Runs on every exit path, so a failing save does not block later calls for this host.
        semaphoreSlim.Release();
      }
    }

    public void Dispose()
    {
      foreach (var item in _semaphoreSlims)
      {
        item.Value.Dispose();
      }
    }

    /// <summary>
    /// Only the Removed action prunes the map; a later ProcessData for the same id creates a fresh
    /// semaphore. The handler does no async work, so it returns a completed task.
    /// </summary>
    private Task OnHostActionExecuted(HostActionEventArgs arg)
    {
      if (arg.Action == HostAction.Removed)
      {
        _semaphoreSlims.TryRemove(arg.HostId, out var semaphoreSlim);
      }
      return Task.CompletedTask;
    }
  }
}
