/*
 * Works out a device's health status from a state snapshot by walking each object block and the
 * list blocks inside it. Inventory variables are checked against configured reference values, and
 * monitoring variables are checked against sensor ranges. Each result is written back onto the
 * state objects. Block summaries keep the highest status seen, and the device keeps the highest
 * block status. Each variable's new status is compared with the state stored for its configuration
 * or sensor, and any change produces an event description. The descriptions are collected and
 * handed to the host event writer in one call at the end. Variable entities come from the
 * preloaded map, or from the repository when the map lacks them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Common.Enums;
using Vallalin.Common.Profile;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Extensions;
using Vallalin.Dal.Repositories.Variable;
using Vallalin.Dal.TextTemplates.HostEvents;
using QuasaVo.Processor.State;
using log4net;
using Vallalin.SharedLogic.Services;
using Vallalin.SharedLogic.State;
using Vallalin.SharedLogic.Types;
using ValueType = Vallalin.Common.Enums.ValueType;
using ListBlockInfo = QuasaVo.Processor.State.ListBlockInfo;

namespace Vallalin.SharedLogic.Services
{
	public class StatusCalculationService
	{
		private static readonly ILog _log = LogManager.GetLogger(typeof(StatusCalculationService));

		private readonly VariableRepository _variableRepository;
		private readonly HostEventMessageBuilder _hostEventMessageBuilder;
		private readonly HostEventWriteService _hostEventWriteService;

		public StatusCalculationService(
			VariableRepository variableRepository,
			HostEventMessageBuilder hostEventMessageBuilder,
			HostEventWriteService hostEventWriteService
		)
		{
			_variableRepository = variableRepository;
			_hostEventMessageBuilder = hostEventMessageBuilder;
			_hostEventWriteService = hostEventWriteService;
		}

		public async Task<HostStatus> CalculateStatus(
			StateInfo stateInfo,
			HostEntity host,
			IList<VariableEntity> variables,
			IList<HostConfigurationEntity> hostConfigurations,
			IList<HostSensorEntity> hostSensors,
			IList<SensorRangeEntity> ranges)
		{
			// Starts at Running and is only ever raised by a higher block status, so the result is
			// Running or something that compares above it.
			HostStatus deviceStatus = HostStatus.Running;
			
			// Keys ignore case, so ids built by GlobalUniqueIdManager match whatever casing the
			// entities carry; two variables with the same id throw here.
			Dictionary<string, VariableEntity> varMapByGlobalId = variables.ToDictionary(x => x.GlobalUniqueId, y => y, StringComparer.InvariantCultureIgnoreCase);

			// Keyed by the range's variable id in the same format the sensor check looks up, so
			// each variable can have at most one range.
			Dictionary<string, SensorRangeEntity> rangeMap = ranges.ToDictionary(x => x.Variable.GlobalUniqueId,
				y => y,
				StringComparer.InvariantCultureIgnoreCase);
			// Only results that produced a description are added, so unchanged variables add no
			// events.
			List<StatusChangeEvent> statusChangeEvents = new List<StatusChangeEvent>();

			foreach (BlockStateInfo objectBlock in stateInfo.ObjectBlocks)
			{
				HostStatus objectBlockStatus = HostStatus.Running;
				foreach (VariableStateInfo variable in objectBlock.Variables)
				{
					// Scope is held as text and compared with the enum member name; variables with
					// any other scope are skipped and leave every status untouched.
					if (string.Equals(variable.Scope, VariableScope.Inventory.ToString("G"), StringComparison.InvariantCultureIgnoreCase))
					{
						var statusChangeEvent = await CalculateInventoryVarStatus(variable,
							objectBlock,
							hostConfigurations,
							varMapByGlobalId);
						
						if (!string.IsNullOrEmpty(statusChangeEvent.ParameterInfo))
						{
							statusChangeEvents.Add(statusChangeEvent);
						}

						// Assigned outright here, whereas the monitoring branch only raises the
						// status; a configuration mismatch therefore replaces any prior status
						// with Warning.
						variable.Status = statusChangeEvent.VariableStatus;
						if (statusChangeEvent.VariableStatus > objectBlockStatus)
						{
							objectBlockStatus = statusChangeEvent.VariableStatus;
						}
					}
					else if (string.Equals(variable.Scope, VariableScope.Monitoring.ToString("G"), StringComparison.InvariantCultureIgnoreCase))
					{
						// No index is passed for object-block variables, so the id and the sensor
						// lookup use a null index.
						var statusChangeEvent = await CalculateSensorVarStatus(variable,
							objectBlock.Summary.BlockName,
							varMapByGlobalId,
							hostSensors,
							rangeMap);
						
						if (!string.IsNullOrEmpty(statusChangeEvent.ParameterInfo))
						{
							statusChangeEvents.Add(statusChangeEvent);
						}
						
						if (statusChangeEvent.VariableStatus > variable.Status)
						{
							variable.Status = statusChangeEvent.VariableStatus;
						}
						
						if (statusChangeEvent.VariableStatus > objectBlockStatus)
						{
							objectBlockStatus = statusChangeEvent.VariableStatus;
						}
					}
				}

				foreach (ListBlockInfo listBlock in objectBlock.Items)
				{
					// A fresh summary on every run keeps statuses from an earlier calculation from
					// carrying over.
					listBlock.Summary = new ListItemSummary();
					foreach (VariableStateInfo variable in listBlock.Items)
					{
						if (string.Equals(variable.Scope, VariableScope.Inventory.ToString("G"), StringComparison.InvariantCultureIgnoreCase))
						{
							var statusChangeEvent = await CalculateInventoryVarStatus(variable,
								objectBlock,
								hostConfigurations,
								varMapByGlobalId,
								listBlock.Index);
		
							if (!string.IsNullOrEmpty(statusChangeEvent.ParameterInfo))
							{
								statusChangeEvents.Add(statusChangeEvent);
							}
							
							variable.Status = statusChangeEvent.VariableStatus;
							if (statusChangeEvent.VariableStatus > listBlock.Summary.Status)
							{
								listBlock.Summary.Status = statusChangeEvent.VariableStatus;
							}

							// InventoryStatus follows inventory variables only, while Status
							// follows both kinds.
							if (statusChangeEvent.VariableStatus > listBlock.Summary.InventoryStatus)
							{
								listBlock.Summary.InventoryStatus = statusChangeEvent.VariableStatus;
							}
							
							if (statusChangeEvent.VariableStatus > objectBlockStatus)
							{
								objectBlockStatus = statusChangeEvent.VariableStatus;
							}
						}
						else if (string.Equals(variable.Scope, VariableScope.Monitoring.ToString("G"), StringComparison.InvariantCultureIgnoreCase))
						{
							var statusChangeEvent = await CalculateSensorVarStatus(variable,
								objectBlock.Summary.BlockName,
								varMapByGlobalId,
								hostSensors,
								rangeMap,
								listBlock.Index);

							if (!string.IsNullOrEmpty(statusChangeEvent.ParameterInfo))
							{
								statusChangeEvents.Add(statusChangeEvent);
							}
							if (statusChangeEvent.VariableStatus > variable.Status)
							{
								variable.Status = statusChangeEvent.VariableStatus;
							}
							if (statusChangeEvent.VariableStatus > listBlock.Summary.Status)
							{
								listBlock.Summary.Status = statusChangeEvent.VariableStatus;
							}
							
							if (statusChangeEvent.VariableStatus > objectBlockStatus)
							{
								objectBlockStatus = statusChangeEvent.VariableStatus;
							}
						}
					}

					// Any summary status still Unknown after the loop is reported as Running
					// instead.
					if(listBlock.Summary.Status == HostStatus.Unknown)
						listBlock.Summary.Status = HostStatus.Running;
					if(listBlock.Summary.InventoryStatus == HostStatus.Unknown)
						listBlock.Summary.InventoryStatus = HostStatus.Running;	
				}
				
				// Set after the list blocks so the block status includes its list item results.
				objectBlock.Summary.Status = objectBlockStatus;
				if (objectBlockStatus > deviceStatus)
				{
					deviceStatus = objectBlockStatus;
				}
			}

			// The agent state comes from the host entity, not from the variables.
			stateInfo.Monitoring.DeviceStatus = deviceStatus;
			stateInfo.Monitoring.AgentStatus = host.GetAgentState();
			// Runs once, after every status is final, with all collected descriptions and the
			// device status.
			await _hostEventWriteService.TrackStatusWithParams(statusChangeEvents, host, deviceStatus);

			return deviceStatus;
		}

		/// <summary>
		/// Returns Warning when the value differs from the configured reference value, and
		/// otherwise the incoming status. A description is added only when that status differs from
		/// the configuration's stored state.
		/// </summary>
		private async Task<StatusChangeEvent> CalculateInventoryVarStatus(
			VariableStateInfo variable,
			BlockStateInfo objectBlock,
			IList<HostConfigurationEntity> hostConfigurations,
			Dictionary<string, VariableEntity> varMapByGlobalId,
			int? index = null)
		{
			VariableEntity varEntity;

			string parameterInfoTemplate = string.Empty;
			// The id records only whether an index exists, not its value, so all items of one list
			// share one variable entity; the index is what tells them apart in the configuration
			// lookup.
			string id = GlobalUniqueIdManager.GetId(objectBlock.Summary.BlockName, index.HasValue, variable.Name);
			
			if (!varMapByGlobalId.TryGetValue(id, out varEntity))
			{
				varEntity = await _variableRepository.Get(id).ConfigureAwait(false);
			}
			
			// Throws if no configuration exists for this variable and index pair.
			HostConfigurationEntity hostConfiguration = hostConfigurations.First(x => x.ArmParameter.VariableId == varEntity.Id && x.ArmParameter.Index == index);

			HostStatus updatedStatus = variable.Status;
			// A null value is compared as the text "N\A", ignoring case. With no reference value
			// the status is kept. Example: value 5 and reference "5" match and keep the status;
			// value null and reference "x" give Warning.
			if (hostConfiguration.ReferenceValue != null && !string.Equals(variable.Value?.ToString() ?? "N\\A", hostConfiguration.ReferenceValue, StringComparison.InvariantCultureIgnoreCase))
			{
				updatedStatus = HostStatus.Warning;
			}

			// Equal statuses produce an empty description, so repeated runs with no change add no
			// events; a change to anything other than Warning is reported as a restore.
			if (updatedStatus != hostConfiguration.GetState())
			{
				if (updatedStatus == HostStatus.Warning)
				{
					parameterInfoTemplate = _hostEventMessageBuilder.BuildConfigurationDeviationEventDescription(
						variable.Description,
						index,
						updatedStatus,
						variable.Value,
						hostConfiguration.ReferenceValue
					);
				}
				else
				{
					parameterInfoTemplate = _hostEventMessageBuilder.BuildConfigurationRestoreEventDescription(
						variable.Description,
						index,
						updatedStatus,
						variable.Value,
						hostConfiguration.ReferenceValue
					);
				}
			}

			return new StatusChangeEvent(updatedStatus, VariableScope.Inventory, parameterInfoTemplate);
		}

		/// <summary>
		/// Range checks run only for variables with BorderConditions set, a range that is set, and
		/// type Int or Float. Any other variable keeps its incoming status, and may still produce
		/// an event if that status differs from the stored sensor state.
		/// </summary>
		private async Task<StatusChangeEvent> CalculateSensorVarStatus(
			VariableStateInfo variable,
			string blockName,
			Dictionary<string, VariableEntity> varMapByGlobalId,
			IList<HostSensorEntity> hostSensors,
			Dictionary<string, SensorRangeEntity> rangeMap,
			int? index = null)
		{
			string parameterInfoTemplate = string.Empty;

			CheckSensorResult checkResult = new CheckSensorResult()
			{
				VariableStatus = variable.Status
			};

			if (variable.BorderConditions)
			{
				// The indexer throws KeyNotFoundException when no range was loaded for this
				// variable.
				SensorRangeEntity range = rangeMap[GlobalUniqueIdManager.GetId(blockName, index.HasValue, variable.Name)];
				if (range.IsSet())
				{
					switch (variable.Type)
					{
						case ValueType.Int:
							checkResult = CheckVariableStatus<long>(variable, range);
							break;
						case ValueType.Float:
							checkResult = CheckVariableStatus<double>(variable, range);
							break;
					}
				}
			}

			VariableEntity varEntity;
			string id = GlobalUniqueIdManager.GetId(blockName, index.HasValue, variable.Name);

			if (!varMapByGlobalId.TryGetValue(id, out varEntity))
			{
				varEntity = await _variableRepository.Get(id).ConfigureAwait(false);
			}

			// Matched by variable id and index in the same way as the configuration lookup.
			HostSensorEntity previousSensor = hostSensors.FirstOrDefault(x => x.Parameter.VariableId == varEntity.Id && x.Parameter.Index == index);
			HostStatus previousState = previousSensor.GetState();
			// Critical and Warning both give an out-of-range description carrying the limits of
			// the breached band. Any other change gives a restore description, but only when the
			// previous state was known, so the first reading of a normal value raises no event.
			if (previousState != checkResult.VariableStatus)
			{
				if (checkResult.IsCritical)
				{
					parameterInfoTemplate = _hostEventMessageBuilder.BuildOutOfRangeEventDescription(
						variable.Description,
						index,
						checkResult.VariableStatus,
						variable.Value?.ToString(),
						previousSensor.CurrentValue,
						checkResult.RangeMin,
						checkResult.RangeMax);
				}
				else if (checkResult.IsWarning)
				{
					parameterInfoTemplate = _hostEventMessageBuilder.BuildOutOfRangeEventDescription(
						variable.Description,
						index,
						checkResult.VariableStatus,
						variable.Value?.ToString(),
						previousSensor.CurrentValue,
						checkResult.RangeMin,
						checkResult.RangeMax);					
				}
				else if (checkResult.VariableStatus != previousState && previousState != HostStatus.Unknown)
				{
					parameterInfoTemplate = _hostEventMessageBuilder.BuildRestoreToRangeEventDescription(
						variable.Description,
						index,
						checkResult.VariableStatus,
						variable.Value?.ToString(),
						previousSensor.CurrentValue);
				}
			}

			return new StatusChangeEvent(checkResult.VariableStatus, VariableScope.Monitoring, parameterInfoTemplate);
		}

		/// <summary>
		/// Compares as double and checks the critical band before the warning band, so the first
		/// breach wins. Each limit is optional. Example: WarningMax 70 and CriticalMax 90 give
		/// Critical for 95, Warning for 80, and the incoming status for 50.
		/// </summary>
		private CheckSensorResult CheckVariableStatus<T>(
			VariableStateInfo variable,
			SensorRangeEntity range)
			where T : struct, IComparable, IFormattable, IConvertible, IComparable<T>, IEquatable<T>
		{
			// Convert turns a null string into 0, so the null check is what stops a missing value
			// from being read as zero.
			bool toRes = TryParse((string)variable.Value, out T value, variable.Type) && variable.Value != null;
			CheckSensorResult result = new CheckSensorResult()
			{
				VariableStatus = variable.Status
			};

			if (!toRes)
			{
				_log.Error($"Not possible cast {variable.Value} to {typeof(T).Name} for {variable.Name}");
				// On a failed parse the incoming status is returned unchanged, with no range
				// limits.
				return result;
			}

			double valueToDouble = Convert.ToDouble(value);

			if ((range.CriticalMin.HasValue && valueToDouble < Convert.ToDouble(range.CriticalMin))
			    || (range.CriticalMax.HasValue && valueToDouble > Convert.ToDouble(range.CriticalMax)))
			{
				result.VariableStatus = HostStatus.Critical;
				result.RangeMax = range.CriticalMax;
				result.RangeMin = range.CriticalMin;
				result.IsCritical = true;

				return result;
			}
	
			if ((range.WarningMin.HasValue && valueToDouble < Convert.ToDouble(range.WarningMin))
			    || (range.WarningMax.HasValue && valueToDouble > Convert.ToDouble(range.WarningMax)))
			{
				result.VariableStatus = HostStatus.Warning;
				result.RangeMax = range.WarningMax;
				result.RangeMin = range.WarningMin;
				result.IsWarning = true; 
			}

			return result;
		}
		
		/// <summary>
		/// Undefined counts as success with a default value. Int text is parsed with the current
		/// culture and Float text with the invariant culture. Any conversion exception is logged
		/// and returns false; for example, "3.5" as Int fails, while as Float it gives 3.5.
		/// </summary>
		private bool TryParse<T>(string value, out T result, ValueType type)
			where T : struct, IConvertible
		{
			try
			{
				switch (type)
				{
					case ValueType.Undefined:
						result = default;
						return true;
					case ValueType.Int:
						var valToInt = Convert.ToInt64(value);
						result = (T) Convert.ChangeType(valToInt, typeof(T));
						return true;
					case ValueType.Float:
						var valToDouble = Convert.ToDouble(value, CultureInfo.InvariantCulture);
						result = (T) Convert.ChangeType(valToDouble, typeof(T));
						return true;
					default:
						_log.Error($"Incorrect type for cast - {type}");
						result = default;
						return false;
				}
			}
			catch
			{
				_log.Error("Can't convert value=" + value);
				result = default;
				return false;
			}
		}
	}
}
