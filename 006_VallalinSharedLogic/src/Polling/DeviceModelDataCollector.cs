/*
 * Reads a host's device variables as a profile describes them, and runs profile actions against
 * the host. Object blocks are read one variable at a time. List blocks are read once per numeric
 * index or per string index. Every read follows the same path: PrepareSource fills host and index
 * parameters into a cloned source, _dataReceiver.GetData fetches the data, and ApplyTransforms
 * runs the transformers. DynamicCompensation may ask for repeat attempts, then picks one attempt,
 * and CastValue converts its value to the declared type. List blocks first read their
 * presence-condition variables into the caller's shared presenceConditionsVarData dictionary.
 * IsPresent then evaluates the view's presenceConditions script to decide whether each entry is
 * read or filled with an empty placeholder.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Common.ApiModels;
using Vallalin.Common.Enums;
using Vallalin.Common.Exceptions;
using Vallalin.Common.Ipmi;
using Vallalin.Common.NetApp;
using Vallalin.Common.Profile;
using Vallalin.Common.Profile.Cache;
using Vallalin.Common.Scripting;
using Vallalin.Common.Snmp;
using Vallalin.Common.Stubs;
using Vallalin.Common.Types;
using Vallalin.Common.Utils;
using Vallalin.Inventory.Data;
using Vallalin.Inventory.DeviceModels.VarTransformation;
using Vallalin.SharedLogic.Types;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Vallalin.SharedLogic.Polling
{
	/// <summary>
	/// Implements IValueCollector and passes itself as ValueCollector in every TransformContext it
	/// builds, so a transformer can call back into this collector while a read is still running.
	/// </summary>
	public class DeviceModelDataCollector : IValueCollector
	{
		private readonly HostDataReceiver _dataReceiver;
		private readonly StubService _stubService;
		private readonly IVariableCache _variableCache;
		/// <summary>
		/// A factory rather than an engine: IsPresent invokes it once for every presence
		/// evaluation.
		/// </summary>
		private readonly Func<IVallalinScriptEngine> _vallalinScriptEngine;

		private readonly ILog _log = LogManager.GetLogger(typeof(DeviceModelDataCollector));

		public DeviceModelDataCollector(HostDataReceiver dataReceiver, StubService stubService, IVariableCache variableCache, Func<IVallalinScriptEngine> vallalinScriptEngine)
		{
			_dataReceiver = dataReceiver;
			_stubService = stubService;
			_variableCache = variableCache;
			_vallalinScriptEngine = vallalinScriptEngine;
		}

		/// <summary>
		/// Reads object blocks first, then list blocks, skipping any block that NeedCollectBlock
		/// rejects. Each block's list is stored under the block name and replaces any earlier entry
		/// with that name. Reads are awaited one after another in profile order, so one slow
		/// variable delays every later one.
		/// </summary>
		public async Task<CollectedDeviceData> CollectHost(HostInfo hostInfo, ProfileInfo profileInfo, DynamicCompensationSettingsModel dynamicCompensationSettings,
			Dictionary<string, Dictionary<PresenceConditionVarKey, VariableData>> presenceConditionsVarData, Func<bool> isCancelled, Func<VariableInfo, bool> filter, IEnumerable<string> blockNames = null,
			IEnumerable<VariableInfo> excludedVars = null, Dictionary<string, Tuple<string, int?, bool>[]> listBlockNameToStringIndices = null, Dictionary<string, HashSet<VarToBeReCollected>> varsToBeReCollected = null, bool extendedLogging = false, bool ignoreCache = false)
		{
			var res = new CollectedDeviceData();

			foreach (var b in profileInfo.ObjectBlocks)
			{
				if (!NeedCollectBlock(blockNames, b.Name))
				{
					continue;
				}

				var dataList = new List<VariableData>();
				// The filter runs before the re-collect check, so a variable must pass both to be
				// read.
				foreach (var v in b.Vars.Where(filter))
				{
					if (!NeedCollectVar(b.Name, v, varsToBeReCollected))
					{
						continue;
					}

					var data = await CollectObjectVariable(v, hostInfo, dynamicCompensationSettings, isCancelled, excludedVars, extendedLogging, ignoreCache);
					// Object-block readings that failed (null Data) or came back undefined are
					// dropped here. List blocks, by contrast, may add empty placeholders for
					// absent entries.
					if (data.Data != null && !data.Data.IsUndefined)
					{
						dataList.Add(data);
					}
				}

				res.Data[b.Name] = dataList;
			}

			foreach (var b in profileInfo.ListBlocks)
			{
				if (!NeedCollectBlock(blockNames, b.Name))
				{
					continue;
				}

				var dataList = new List<VariableData>();

				// Only presence variables not yet stored for this block in
				// presenceConditionsVarData are read again. Readings kept from an earlier call are
				// reused.
				var presenceConditionsVarNamesToBeCollected = GetPresenceConditionsVarNamesToBeCollected(b, presenceConditionsVarData);

				await CollectListBlock(b, hostInfo, dynamicCompensationSettings, filter, listBlockNameToStringIndices, extendedLogging, ignoreCache, dataList,
					presenceConditionsVarNamesToBeCollected, presenceConditionsVarData, varsToBeReCollected, isCancelled);

				res.Data[b.Name] = dataList;
			}

			// In dump stub mode the parameters are dumped after all blocks are read, but only for
			// real, non-Embadded hosts.
			if (_stubService.StubMode == StubMode.Dump && hostInfo.DataSource == DataSource.Real && hostInfo.ChassisType != ChassisType.Embadded)
			{
				await _stubService.DumpParameters(hostInfo);
			}


			if (_stubService.StubMode == StubMode.Test)
			{
				// The delay is a whole number of seconds, for example 3 becomes Task.Delay(3000).
				// A value of zero or less skips the wait.
				var delay = DeviceModelDataCollectorDelayConfig.Seconds;
				if (delay > 0)
				{
					_log.Debug($"Delay for collecting data in {delay}  seconds ");
					await Task.Delay(delay * 1000).ConfigureAwait(false);
					_log.Debug("Finish delay for collecting");
				}
			}

			return res;
		}

		/// <summary>
		/// Turns the optional scope into a predicate: with no scope every variable passes,
		/// otherwise only variables of that exact scope. wellKnownVariables goes into the
		/// excludedVars position of the main overload.
		/// </summary>
		public Task<CollectedDeviceData> CollectHost(HostInfo hostInfo, ProfileInfo profileInfo, DynamicCompensationSettingsModel dynamicCompensationSettings,
			Dictionary<string, Dictionary<PresenceConditionVarKey, VariableData>> presenceConditionsVarData, Func<bool> isCancelled, IEnumerable<string> blockNames = null, IEnumerable<VariableInfo> wellKnownVariables = null,
			VariableScope? variableScopeFilter = null, Dictionary<string, Tuple<string, int?, bool>[]> listBlockNameToStringIndicesCache = null, Dictionary<string, HashSet<VarToBeReCollected>> varsToBeReCollected = null,
			bool extendedLogging = false, bool ignoreCache = false, bool loggingListBlockOnly = false)
		{
			// loggingListBlockOnly reads the list blocks again only, with extended logging, so that
			// their requests end up in the log.
			return CollectHost(
				hostInfo,
				profileInfo,
				dynamicCompensationSettings,
				presenceConditionsVarData,
				isCancelled,
				v => !variableScopeFilter.HasValue || v.Scope == variableScopeFilter.Value,
				loggingListBlockOnly ? profileInfo.ListBlocks.Select(x => x.Name) : blockNames,
				wellKnownVariables,
				listBlockNameToStringIndicesCache,
				varsToBeReCollected,
				extendedLogging || loggingListBlockOnly,
				ignoreCache
			);
		}

		/// <summary>
		/// Reads one object variable without extended logging. Repeat attempts on error can only
		/// happen when enableErrorCompensation is true and settings are supplied.
		/// </summary>
		public Task<VariableData> CollectVariable(VariableInfo variable, HostInfo hostInfo, Func<bool> isCancelled = null,
			DynamicCompensationSettingsModel dynamicCompensationSettings = null, IEnumerable<VariableInfo> excludedVars = null, bool ignoreCache = false,
			bool enableErrorCompensation = false)
		{
			return CollectObjectVariable(variable, hostInfo, dynamicCompensationSettings, isCancelled, excludedVars, false, ignoreCache, enableErrorCompensation);
		}

		/// <summary>
		/// Returns the cast value, or null when the read failed, the variable was excluded or the
		/// cast failed.
		/// </summary>
		public async Task<object> CollectValue(VariableInfo variable, HostInfo hostInfo, bool ignoreCache = false)
		{
			var result = await CollectVariable(variable, hostInfo, ignoreCache: ignoreCache).ConfigureAwait(false);
			return result.Data?.Value;
		}

		/// <summary>
		/// Same read as CollectValue, but returns OriginValue from the chosen reading.
		/// </summary>
		public async Task<object> CollectOriginValue(VariableInfo variable, HostInfo hostInfo, bool ignoreCache = false)
		{
			var result = await CollectVariable(variable, hostInfo, ignoreCache: ignoreCache).ConfigureAwait(false);
			return result.Data?.OriginValue;
		}

		public void ClearCache(string hostName)
		{
			ClearCacheForHost(hostName);
		}

		/// <summary>
		/// Reads the variables in order, without cancellation or retry settings. Unlike
		/// CollectHost, it keeps undefined readings and drops only failed ones (null Data).
		/// </summary>
		public async Task<List<Tuple<VariableInfo, VariableData>>> CollectVariables(IEnumerable<VariableInfo> variables, HostInfo hostInfo, IEnumerable<VariableInfo> excludedVars = null)
		{
			var res = new List<Tuple<VariableInfo, VariableData>>();

			foreach (var v in variables)
			{
				var data = await CollectObjectVariable(v, hostInfo, null, null, excludedVars);
				if (data.Data != null)
				{
					res.Add(new Tuple<VariableInfo, VariableData>(v, data));
				}
			}

			return res;
		}

		/// <summary>
		/// Builds the index list for a list block. Each tuple holds the string index, the numeric
		/// index and a flag marking a missed entry. This method always sets the flag to false.
		/// </summary>
		public async Task<Tuple<string, int?, bool>[]> CollectStringIndices(HostInfo hostInfo, ListBlockInfo listBlock, DynamicCompensationSettingsModel dynamicCompensationSettings,
			Func<bool> isCancelled, bool ignoreCache = false)
		{
			var stringIndices = new List<Tuple<string, int?, bool>>();

			// A negative EndIndex means one read of IndexSource returns the whole list. A value
			// without "[" is split on commas, so "a, b" gives ("a",null,false) and
			// ("b",null,false). A value with "[" is parsed as a JSON array, so ["a","b"] gives the
			// same two tuples.
			if (listBlock.EndIndex < 0)
			{
				var data = await CollectObjectVariable(listBlock.IndexSource, hostInfo, dynamicCompensationSettings, null, ignoreCache: ignoreCache, enableErrorCompensation: true);

				// A failed read or a null value gives an empty array, so CollectListBlock then
				// reads no entries for the block.
				if (data.Data == null || data.Data.Value == null)
				{
					return stringIndices.ToArray();
				}

				var strIndices = data.Data.Value.ToString();
				if (!strIndices.Contains("["))
				{
					var ind = strIndices.Split(",");
					return ind.Select(v => new Tuple<string, int?, bool>(v.Trim(), null, false)).ToArray();
				}

				var jarray = JArray.Parse(strIndices);
				stringIndices.AddRange(jarray.Select(x => new Tuple<string, int?, bool>(x.Value<string>(), null, false)));
			}
			else
			{
				// Reads IndexSource once per numeric index. StartIndex 1 with Count 3 reads 1, 2
				// and 3, and these become Item2 of the tuples.
				foreach (var j in Enumerable.Range(listBlock.StartIndex, listBlock.Count))
				{
					var data = await CollectObjectVariable(
						listBlock.IndexSource, listBlock.IndexSource.Source, hostInfo, dynamicCompensationSettings, isCancelled, j, listBlock.StartIndex, null, false,
						ignoreCache, true
					).ConfigureAwait(false);
					var cachedStrIndex = data.Data?.Value?.ToString();
					stringIndices.Add(new Tuple<string, int?, bool>(cachedStrIndex, j, false));
					// A missing string index is logged but still added with a null Item1, so the
					// array keeps one tuple per numeric index.
					if (string.IsNullOrEmpty(cachedStrIndex))
					{
						_log.Error($"String index is not received for host '{hostInfo.Hostname}', source: '{listBlock.IndexSource.Source.Source}', numeric index is: {j}");
					}
				}
			}

			return stringIndices.ToArray();
		}

		public async Task<bool> RunAction(HostInfo hostInfo, ProfileInfo profileInfo, string actionName, string pathToStoreResult = null)
		{
			// Single throws when no action, or more than one action, has this name. The action
			// counts as successful whenever it returns a non-null value.
			var a = profileInfo.Actions.Single(ac => ac.Name == actionName);
			return await RunAction(hostInfo, a, pathToStoreResult) != null;
		}

		public async Task<bool> RunControlAction(HostInfo hostInfo, ActionInfo a, string pathToStoreResult = null)
		{
			var res = await RunAction(hostInfo, a, pathToStoreResult);
			// bool.Parse accepts "True" or "true" in any casing. Any other non-null text throws
			// FormatException.
			return res != null && bool.Parse(res.ToString());
		}

		/// <summary>
		/// Wraps the action in a VariableSource with no status transformers and the source itself
		/// as the stub source. GetData gets true in the slot where variable reads pass their
		/// cache-bypass flag.
		/// </summary>
		public async Task<object> RunAction(HostInfo hostInfo, ActionInfo a, string pathToStoreResult = null, bool throwOnError = false)
		{
			var varSource = new VariableSource
			{
				Source = a.Source,
				SourceTransformers = a.SourceTransformers ?? Array.Empty<ISourceTransform>(),
				StatusTransformers = Array.Empty<ISourceTransform>(),
				StubSource = a.Source
			};
			var res = await _dataReceiver.GetData(PrepareSource(varSource, hostInfo), hostInfo, true, _stubService.StubMode, false, throwOnError).ConfigureAwait(false);
			// For DOWNLOAD_FILE the result value is taken as a local file path and copied over
			// pathToStoreResult. No transformers run on this result.
			if (a.Type == "DOWNLOAD_FILE")
			{
				var fileName = res?.Value?.ToString();
				_log.Debug($"Action get file {fileName}");
				if (!string.IsNullOrEmpty(pathToStoreResult) && fileName != null)
				{
					File.Copy(fileName, pathToStoreResult, true);
				}
			}
			else
			{
				_log.Debug($"Action result: {res?.Value}");
				// Other actions run their source transformers with a bare TransformContext, which
				// has no host or cache. The result is written only if it is defined, non-null and
				// does not start with the "#ERROR#: " marker.
				res = await ApplySourceTransforms(a, res, new TransformContext()).ConfigureAwait(false);
				if (!string.IsNullOrEmpty(pathToStoreResult) && res?.Value != null && !res.IsUndefined && !res.Value.ToString().StartsWith("#ERROR#: "))
				{
					await File.WriteAllTextAsync(pathToStoreResult, res.Value?.ToString()).ConfigureAwait(false);
				}
			}

			// An undefined or missing result becomes null, which RunAction and RunControlAction
			// treat as failure.
			return res != null && !res.IsUndefined ? res.Value : null;
		}

		public Task<List<NetappEventInfo>> RequestEventsAsync(HostInfo hostInfo, int lastEvent = 0, bool extendedLogging = false)
		{
			return _dataReceiver.RequestEventsAsync(hostInfo, lastEvent, extendedLogging);
		}

		public void ClearCacheForHost(string hostname)
		{
			_dataReceiver.ClearCacheForHost(hostname);
		}

		/// <summary>
		/// A null list selects every block. Names are compared in lower case, so "Disks" selects
		/// "disks". SingleOrDefault throws if two entries in blockNames differ only by case.
		/// </summary>
		private bool NeedCollectBlock(IEnumerable<string> blockNames, string blockName)
		{
			if (blockNames == null)
			{
				return true;
			}

			var selectedBlockName = blockNames.SingleOrDefault(b => b.ToLower() == blockName.ToLower());
			return selectedBlockName != null;
		}

		/// <summary>
		/// With no re-collect map every variable is read. With a map, a block missing from it is
		/// skipped entirely, and inside a listed block only variables whose name, scope, index and
		/// string index all match a key are read. Object-block calls pass no index, so their keys
		/// must have null indices.
		/// </summary>
		private bool NeedCollectVar(string blockName, VariableInfo variableInfo, Dictionary<string, HashSet<VarToBeReCollected>> varsToBeReCollected, int? index = null, string stringIndex = null)
		{
			var isCollectNeeded = true;
			if (varsToBeReCollected != null)
			{
				if (varsToBeReCollected.TryGetValue(blockName, out var varNamesToBeReCollected))
				{
					var varKey = new VarToBeReCollected(variableInfo.Name, variableInfo.Scope, index, stringIndex);
					isCollectNeeded = varNamesToBeReCollected.Contains(varKey);
				}
				else
				{
					isCollectNeeded = false;
				}
			}

			return isCollectNeeded;
		}

		/// <summary>
		/// An excluded variable is never fetched. Its value stays null, CastValue returns at once,
		/// and the result carries null Data.
		/// </summary>
		private async Task<VariableData> CollectObjectVariable(VariableInfo var, HostInfo hostInfo, DynamicCompensationSettingsModel dynamicCompensationSettings,
			Func<bool> isCancelled, IEnumerable<VariableInfo> excludedVars = null, bool extendedLogging = false, bool ignoreCache = false, bool enableErrorCompensation = false)
		{
			ReceivedData value = null;

			try
			{
				var values = new List<ReceivedData>();
				if (excludedVars == null || !excludedVars.Contains(var))
				{
					var needReTry = true;
					var requestIndex = 0;

					// The first attempt may use cached data unless ignoreCache is set. Every
					// repeat attempt bypasses the cache and logs in extended form. Cancellation is
					// checked before each request and again before each wait.
					do
					{
						if (isCancelled != null && isCancelled())
						{
							throw new VallalinCancelledException("Cancelled");
						}

						var varSource = PrepareSource(var?.Source, hostInfo);

						value = await _dataReceiver
							.GetData(varSource, hostInfo, requestIndex > 0 || ignoreCache, _stubService.StubMode, extendedLogging || requestIndex > 0);

						var tctx = new TransformContext()
						{
							StubMode = _stubService.StubMode,
							VariableCache = _variableCache,
							ValueCollector = this,
							VarId = var.Id,
							VarType = var.Type,
							HostInfo = hostInfo
						};
						value = await ApplyTransforms(var?.Source, value, tctx).ConfigureAwait(false);

						values.Add(value);

						// The decision uses the status, the attempt number and the host's
						// ErrorCompensation. Compensation is only reported as enabled when the
						// caller asked for it and settings are present.
						needReTry = DynamicCompensation.ShouldDataBeReCollected(value.Status, requestIndex,
							hostInfo.ErrorCompensation, enableErrorCompensation && dynamicCompensationSettings != null);

						// The counter goes up before the wait, so the first wait is called with
						// attempt 1.
						requestIndex++;
						if (needReTry)
						{
							if (isCancelled != null && isCancelled())
							{
								throw new VallalinCancelledException("Cancelled");
							}

							var retryTimeoutInMs = dynamicCompensationSettings.RetryTimeoutInMs;
							await DynamicCompensation.Delay(retryTimeoutInMs, requestIndex, retryTimeout =>
							{
								_log.Debug(
									$"Retry for {hostInfo.Hostname}, retryTimeout: {retryTimeout}, variable: {var?.Source}:{value.Status}");
							}).ConfigureAwait(false);
						}
					} while (needReTry);

					if (values.Count > 1)
					{
						_log.Debug($"Statuses for variable: {var?.Source}: {string.Join(',', values.Select(x => x.Status))}");
					}

					var selectedIndex = 0;
					// CalculateStatus picks which attempt to keep from the list of statuses. With
					// three attempts and selectedIndex 1, the second reading is kept.
					DynamicCompensation.CalculateStatus(values.Select(x => x.Status).ToList(), out selectedIndex);
					value = values[selectedIndex];
				}

				// CastValue changes the chosen reading in place rather than returning a new one.
				CastValue(var, value);
			}
			catch (HostDataException ex)
			{
				_log.Warn($"Cannot receive or transform data for var {var.Name}, host {hostInfo.Hostname} src {var?.Source?.Source} error {ex}");
				value = null;

				if (isCancelled != null && isCancelled())
				{
					throw new VallalinCancelledException("Cancelled");
				}
			}

			var result = new VariableData
			{
				Var = var,
				Data = value,
				Source = var?.Source
			};
			return result;
		}

		/// <summary>
		/// The indexed read used by list blocks and string-index discovery. It has no exclusion
		/// list. It passes index, string index and start index into PrepareSource and sets Slot to
		/// index minus startIndex, so index 3 with startIndex 1 gives Slot 2. The result records
		/// the unprepared src.
		/// </summary>
		private async Task<VariableData> CollectObjectVariable(VariableInfo var, VariableSource src, HostInfo hostInfo, DynamicCompensationSettingsModel dynamicCompensationSettings,
			Func<bool> isCancelled, int index, int startIndex, string stringIndex, bool extendedLogging = false, bool ignoreCache = false, bool enableErrorCompensation = false)
		{
			ReceivedData value = null;
			try
			{
				var values = new List<ReceivedData>();
				var needReTry = true;
				var requestIndex = 0;
				do
				{
					if (isCancelled != null && isCancelled())
					{
						throw new VallalinCancelledException("Cancelled");
					}

					var newSrc = PrepareSource(src, hostInfo, index, stringIndex, startIndex);

					value = await _dataReceiver.GetData(newSrc, hostInfo, requestIndex > 0 || ignoreCache, _stubService.StubMode, extendedLogging || requestIndex > 0);
					var tctx = new TransformContext()
					{
						VariableCache = _variableCache,
						ValueCollector = this,
						Slot = index - startIndex,
						Index = index,
						StubMode = _stubService.StubMode,
						VarId = var.Id,
						VarType = var.Type,
						HostInfo = hostInfo
					};
					value = await ApplyTransforms(newSrc, value, tctx).ConfigureAwait(false);

					values.Add(value);

					needReTry = DynamicCompensation.ShouldDataBeReCollected(value.Status, requestIndex,
						hostInfo.ErrorCompensation, enableErrorCompensation && dynamicCompensationSettings != null);

					requestIndex++;
					if (needReTry)
					{
						if (isCancelled != null && isCancelled())
						{
							throw new VallalinCancelledException("Cancelled");
						}

						var retryTimeoutInMs = dynamicCompensationSettings.RetryTimeoutInMs;
						await DynamicCompensation.Delay(retryTimeoutInMs, requestIndex, retryTimeout =>
						{
							_log.Debug(
								$"Retry for {hostInfo.Hostname}, retryTimeout: {retryTimeout}, variable: {var?.Source}{index}:{value.Status}");
						}).ConfigureAwait(false);
					}
				} while (needReTry);

				if (values.Count > 1)
				{
					_log.Debug($"Statuses for variable: {src.Source}{index}: {string.Join(',', values.Select(x => x.Status))}");
				}

				var selectedIndex = 0;
				DynamicCompensation.CalculateStatus(values.Select(x => x.Status).ToList(), out selectedIndex);
				value = values[selectedIndex];
				CastValue(var, value);
			}
			catch (HostDataException ex)
			{
				_log.Warn($"Cannot receive data for var {var.Name}, host {hostInfo.Hostname} error {ex}");
				value = null;

				if (isCancelled != null && isCancelled())
				{
					throw new VallalinCancelledException("Cancelled");
				}
			}

			var result = new VariableData
			{
				Var = var,
				Index = index,
				Data = value,
				Source = src,
				StringIndex = stringIndex
			};

			return result;
		}

		/// <summary>
		/// Runs source transformers first, then status transformers. Each transformer receives the
		/// previous one's output. Each phase gets a cloned context, so setting Mode never changes
		/// the caller's tctx.
		/// </summary>
		private async ValueTask<ReceivedData> ApplyTransforms(VariableSource src, ReceivedData value, TransformContext tctx)
		{
			var tmpValue = value;
			if (src?.SourceTransformers?.Length > 0)
			{
				var tsctx = tctx.Clone();
				tsctx.Mode = TransformMode.ValueOnly;
				foreach (var t in src.SourceTransformers)
				{
					tmpValue = await t.Transform(tmpValue, tsctx);
				}
			}

			// The "value_transformed" setting takes the status from the already-transformed value.
			// JToken sequences are first flattened through PrepareJTokenResult.
			if (src.StatusSource == "value_transformed")
			{
				if (tmpValue.Value is IEnumerable<JToken>)
					tmpValue.Status = JsonPathUtils.PrepareJTokenResult((IEnumerable<JToken>) tmpValue.Value).ToString();
				else
					tmpValue.Status = tmpValue.Value?.ToString();
			}

			if (src?.StatusTransformers?.Length > 0)
			{
				var tsctx = tctx.Clone();
				tsctx.Mode = TransformMode.StatusOnly;
				foreach (var t in src.StatusTransformers)
				{
					tmpValue = await t.Transform(tmpValue, tsctx).ConfigureAwait(false);
				}
			}

			return tmpValue;
		}

		/// <summary>
		/// Actions get only value transformers, in ValueOnly mode.
		/// </summary>
		private async ValueTask<ReceivedData> ApplySourceTransforms(ActionInfo action, ReceivedData value, TransformContext tctx)
		{
			var tmpValue = value;
			if (action?.SourceTransformers?.Length > 0)
			{
				var tsctx = tctx.Clone();
				tsctx.Mode = TransformMode.ValueOnly;
				foreach (var t in action.SourceTransformers)
				{
					tmpValue = await t.Transform(tmpValue, tsctx).ConfigureAwait(false);
				}
			}

			return tmpValue;
		}

		/// <summary>
		/// Type names are compared case-insensitively. For INTEGER, DOUBLE and STRING an empty
		/// string becomes null. Types other than these three keep the received value unchanged,
		/// including any unflattened JToken sequence.
		/// </summary>
		private void CastValue(VariableInfo var, ReceivedData valueRaw)
		{
			if (valueRaw?.Value == null)
			{
				return;
			}

			var value = valueRaw.Value;
			// The flattened value is only the input to conversion. Valueraw.Value changes only
			// when one of the three type branches assigns it.
			if (value is IEnumerable<JToken>)
				value = JsonPathUtils.PrepareJTokenResult((IEnumerable<JToken>) value);

			try
			{
				if (var.Type.ToUpper() == "INTEGER")
				{
					if (value is string && ((string) value).Length == 0)
					{
						valueRaw.Value = null;
					}
					else
					{
						valueRaw.Value = Convert.ToInt64(value);
					}
				}
				else if (var.Type.ToUpper() == "DOUBLE")
				{
					if (value is string && ((string) value).Length == 0)
					{
						valueRaw.Value = null;
					}
					else
					{
						// DOUBLE is parsed as a decimal with the invariant culture and then
						// converted to double, so "12.5" becomes 12.5 whatever the machine locale
						// is.
						var dec = Convert.ToDecimal(value, CultureInfo.InvariantCulture.NumberFormat);
						valueRaw.Value = Convert.ToDouble(dec, CultureInfo.InvariantCulture.NumberFormat);
					}
				}
				else if (var.Type.ToUpper() == "STRING")
				{
					if (value is string && ((string) value).Length == 0)
					{
						valueRaw.Value = null;
					}
					else
						valueRaw.Value = value.ToString();
				}
			}
			catch (Exception)
			{
				_log.Info($"Invalid value cast: varName {var.Name} type {var.Type} value '{value}'");
				valueRaw.Value = null;
			}
		}

		/// <summary>
		/// Builds two parameter maps. The real map has IP, LOGIN, PASS, TRAY_REF when set, the
		/// index values and the host attributes. The stub map has the same entries but no
		/// credentials. It returns a clone whose texts have these parameters filled in, and the
		/// profile's own source is left unchanged.
		/// </summary>
		private VariableSource PrepareSource(VariableSource source, HostInfo hostInfo, int? index = null, string stringIndex = null, int startIndex = 1)
		{
			var paramValues = new Dictionary<string, object>();
			paramValues["IP"] = hostInfo.Hostname;
			paramValues["LOGIN"] = hostInfo.Username;
			paramValues["PASS"] = hostInfo.Password;
			if (!string.IsNullOrEmpty(hostInfo.TrayRef))
			{
				paramValues["TRAY_REF"] = hostInfo.TrayRef;
			}

			if (index != null)
			{
				paramValues["INDEX"] = index;
				// SLOT is the position relative to the block start: INDEX 5 with the default
				// startIndex 1 gives SLOT 4.
				paramValues["SLOT"] = index - startIndex;
			}

			if (stringIndex != null)
			{
				paramValues["STRING_INDEX"] = stringIndex;
			}

			// Attributes are added last, so an attribute with a built-in name such as IP replaces
			// the built-in value.
			foreach (var a in hostInfo.Attributes)
			{
				paramValues[a.Name] = a.Value;
			}

			var stubParamValues = new Dictionary<string, object>();
			if (index != null)
			{
				stubParamValues["INDEX"] = index;
				stubParamValues["SLOT"] = index - startIndex;
			}

			if (stringIndex != null)
			{
				stubParamValues["STRING_INDEX"] = stringIndex;
			}

			foreach (var a in hostInfo.Attributes)
			{
				stubParamValues[a.Name] = a.Value;
			}


			var q = source.Clone();
			var iq = q.Source;
			var sourceTransformers = q.SourceTransformers;
			var statusTransformers = q.StatusTransformers;

			q.Source = CommandParser.ApplyTextParams(iq, paramValues);
			q.StubSource = CommandParser.ApplyStubTextParams(q.StubSource, stubParamValues);
			// StatusSource is taken from the original source, not from the clone.
			q.StatusSource = CommandParser.ApplyTextParams(source?.StatusSource, paramValues);

			// ICloneable transformers are cloned before their Expr is filled in, so one host's or
			// one index's values are not written into transformer objects that are shared through
			// the profile.
			var sourceTransformersClone = sourceTransformers.Select(t => t is ICloneable c ? (ISourceTransform) c.Clone() : t).ToArray();

			foreach (var t in sourceTransformersClone)
			{
				if (t is ExprTransformation et)
				{
					et.Expr = CommandParser.ApplyTextParams(et.Expr, paramValues);
				}
			}

			q.SourceTransformers = sourceTransformersClone;

			var statusTransformersClone = statusTransformers.Select(t => t is ICloneable c ? (ISourceTransform) c.Clone() : t).ToArray();

			foreach (var t in statusTransformersClone)
			{
				if (t is ExprTransformation et)
					et.Expr = CommandParser.ApplyTextParams(et.Expr, paramValues);
			}

			q.StatusTransformers = statusTransformersClone;

			return q;
		}

		/// <summary>
		/// Finds the block's variables named in the view's presenceConditions text. The text is
		/// split on spaces, and a variable matches when any token ends with its name, so the token
		/// "$status" matches a variable named "status". Names the shared dictionary already holds
		/// for this block, at any index, are left out.
		/// </summary>
		private HashSet<string> GetPresenceConditionsVarNamesToBeCollected(ListBlockInfo listBlockInfo, Dictionary<string, Dictionary<PresenceConditionVarKey, VariableData>> presenceConditionsVarData)
		{
			if (listBlockInfo.View == null)
			{
				return new HashSet<string>();
			}

			var presenceConditionsStr = listBlockInfo.View["presenceConditions"]?.Value<string>();
			if (presenceConditionsStr == null)
			{
				return new HashSet<string>();
			}

			var userVariableNames = new HashSet<string>();
			var presenceConditionVars = presenceConditionsStr.Split(" ");

			foreach (var varInfo in listBlockInfo.Vars)
			{
				if (presenceConditionVars.Any(x => x.EndsWith(varInfo.Name)))
				{
					if (!presenceConditionsVarData.ContainsKey(listBlockInfo.Name) ||
					    presenceConditionsVarData[listBlockInfo.Name].Keys.All(x => x.Name != varInfo.Name))
					{
						userVariableNames.Add(varInfo.Name);
					}
				}
			}

			return userVariableNames;
		}

		/// <summary>
		/// Without an IndexSource the block walks numeric indices from StartIndex for Count
		/// entries. Each index takes two passes. The first pass reads the presence variables into
		/// the shared dictionary and evaluates IsPresent for that index. The second pass adds each
		/// filtered variable: a stored presence reading, a fresh read if the entry is present, or a
		/// placeholder with null values if it is absent.
		/// </summary>
		private async Task CollectListBlock(ListBlockInfo b, HostInfo hostInfo, DynamicCompensationSettingsModel dynamicCompensationSettings,
			Func<VariableInfo, bool> filter, Dictionary<string, Tuple<string, int?, bool>[]> listBlockNameToStringIndices, bool extendedLogging,
			bool ignoreCache, List<VariableData> dataList, HashSet<string> presenceConditionsVarNamesToBeCollected,
			Dictionary<string, Dictionary<PresenceConditionVarKey, VariableData>> presenceConditionsVarData, Dictionary<string, HashSet<VarToBeReCollected>> varsToBeReCollected, Func<bool> isCancelled)
		{
			if (b.IndexSource == null)
			{
				foreach (var i in Enumerable.Range(b.StartIndex, b.Count))
				{
					var iis = b.InventoryItems[i];
					foreach (var v in b.Vars)
					{
						if (!NeedCollectVar(b.Name, v, varsToBeReCollected, i))
						{
							continue;
						}

						if (presenceConditionsVarNamesToBeCollected.Contains(v.Name))
						{
							var ii = iis[v.Name];
							// Presence reads pass true for error compensation. The ordinary reads
							// in the second pass do not.
							var data = await CollectObjectVariable(v, ii.Source, hostInfo, dynamicCompensationSettings, isCancelled, i, b.StartIndex, null, extendedLogging, ignoreCache, true);
							if (data.Data != null && !data.Data.IsUndefined)
							{
								if (!presenceConditionsVarData.ContainsKey(b.Name))
								{
									presenceConditionsVarData.Add(b.Name, new Dictionary<PresenceConditionVarKey, VariableData>(new PresenceConditionVarKeyComparer()));
								}

								presenceConditionsVarData[b.Name].Add(new PresenceConditionVarKey(v.Name, i, null), data);
							}
						}
					}

					// If nothing is stored for the block, an empty list is passed, and IsPresent
					// then evaluates the script with no variables.
					presenceConditionsVarData.TryGetValue(b.Name, out var variablesForIsPresentCalculation);

					var isPresent = IsPresent(b.View, variablesForIsPresentCalculation?.Where(x => x.Key.Index == i).Select(x => x.Value).ToList() ?? new List<VariableData>());

					foreach (var v in b.Vars.Where(filter))
					{
						if (!NeedCollectVar(b.Name, v, varsToBeReCollected, i))
						{
							continue;
						}

						var ii = iis[v.Name];
						if (isPresent)
						{
							// A variable already read as a presence variable for this index is
							// reused instead of being fetched twice.
							if (!presenceConditionsVarData.ContainsKey(b.Name) || !presenceConditionsVarData[b.Name].ContainsKey(new PresenceConditionVarKey(v.Name, i)))
							{
								var data = await CollectObjectVariable(v, ii.Source, hostInfo, dynamicCompensationSettings, isCancelled, i, b.StartIndex, null, extendedLogging, ignoreCache);
								if (data.Data != null && !data.Data.IsUndefined)
								{
									dataList.Add(data);
								}
							}
							else
							{
								dataList.Add(presenceConditionsVarData[b.Name][new PresenceConditionVarKey(v.Name, i)]);
							}
						}
						else
						{
							if (presenceConditionsVarData.ContainsKey(b.Name) && presenceConditionsVarData[b.Name].ContainsKey(new PresenceConditionVarKey(v.Name, i)))
							{
								dataList.Add(presenceConditionsVarData[b.Name][new PresenceConditionVarKey(v.Name, i)]);
							}
							else
							{
								// Absent entries still get a placeholder with null value and
								// status, so every filtered variable has one row for every index.
								dataList.Add(new VariableData
								{
									Data = new ReceivedData {Value = null, OriginValue = null, Status = null, OriginStatus = null},
									Index = i,
									Source = ii.Source,
									StringIndex = null,
									Var = v,
								});
							}
						}
					}
				}
			}
			else
			{
				// String indices come from the caller's cache when one is given. A block missing
				// from that cache gives null, and nothing is read for it. Without a cache they are
				// read fresh through CollectStringIndices.
				Tuple<string, int?, bool>[] stringIndices;
				if (listBlockNameToStringIndices != null)
					listBlockNameToStringIndices.TryGetValue(b.Name, out stringIndices);
				else
				{
					stringIndices = await CollectStringIndices(hostInfo, b, dynamicCompensationSettings, isCancelled, ignoreCache).ConfigureAwait(false);
				}

				if (stringIndices != null)
				{
					for (var i = 0; i < stringIndices.Length; i++)
					{
						var isMissedIndex = stringIndices[i].Item3;
						bool isPresent;

						// A missed index counts as absent without reading anything. Only a cached
						// array can set this flag, because CollectStringIndices always passes
						// false.
						if (isMissedIndex)
						{
							isPresent = false;
						}
						else
						{
							foreach (var v in b.Vars)
							{
								if (presenceConditionsVarNamesToBeCollected.Contains(v.Name))
								{
									InventoryItemInfo iii = null;
									// The item definition is looked up by string index first, with
									// a null string index looked up as the empty string. Otherwise
									// it is looked up by the numeric index, or by the array
									// position i when that is null. If the string map has the key
									// but not this variable, the numeric map is not tried and the
									// variable's own Source is used.
									if (b.InventoryItemsStr.ContainsKey(stringIndices[i].Item1 ?? string.Empty))
									{
										if (b.InventoryItemsStr[stringIndices[i].Item1].ContainsKey(v.Name))
										{
											iii = b.InventoryItemsStr[stringIndices[i].Item1][v.Name];
										}
									}
									else if (b.InventoryItems.ContainsKey(stringIndices[i].Item2 ?? i) && b.InventoryItems[stringIndices[i].Item2 ?? i].ContainsKey(v.Name))
									{
										iii = b.InventoryItems[stringIndices[i].Item2 ?? i][v.Name];
									}

									// Here the re-collect check uses the numeric index or the
									// position, together with the string index, matching the key
									// used when readings are stored.
									if (!NeedCollectVar(b.Name, v, varsToBeReCollected, stringIndices[i].Item2 ?? i, stringIndices[i].Item1))
									{
										continue;
									}

									var data = await CollectObjectVariable(v, iii?.Source ?? v.Source, hostInfo, dynamicCompensationSettings, isCancelled, stringIndices[i].Item2 ?? i,
											b.StartIndex, stringIndices[i].Item1, extendedLogging, ignoreCache, true)
										.ConfigureAwait(false);
									if (data.Data != null && !data.Data.IsUndefined)
									{
										if (!presenceConditionsVarData.ContainsKey(b.Name))
										{
											presenceConditionsVarData.Add(b.Name, new Dictionary<PresenceConditionVarKey, VariableData>(new PresenceConditionVarKeyComparer()));
										}

										presenceConditionsVarData[b.Name].Add(new PresenceConditionVarKey(v.Name, stringIndices[i].Item2, stringIndices[i].Item1), data);
									}
								}
							}

							presenceConditionsVarData.TryGetValue(b.Name, out var variablesForIsPresentCalculation);

							// Stored presence readings count for this entry only when both the
							// string index and the numeric index match the tuple.
							isPresent = IsPresent(
								b.View,
								variablesForIsPresentCalculation?.Where(x => x.Key.StringIndex == stringIndices[i].Item1 && x.Key.Index == stringIndices[i].Item2)
									.Select(x => x.Value).ToList() ?? new List<VariableData>()
							);
						}

						foreach (var v in b.Vars.Where(filter))
						{
							InventoryItemInfo iii = null;
							if (b.InventoryItemsStr.ContainsKey(stringIndices[i].Item1 ?? string.Empty))
							{
								if (b.InventoryItemsStr[stringIndices[i].Item1].ContainsKey(v.Name))
								{
									iii = b.InventoryItemsStr[stringIndices[i].Item1][v.Name];
								}
							}
							else if (b.InventoryItems.ContainsKey(stringIndices[i].Item2 ?? i) && b.InventoryItems[stringIndices[i].Item2 ?? i].ContainsKey(v.Name))
							{
								iii = b.InventoryItems[stringIndices[i].Item2 ?? i][v.Name];
							}

							if (isPresent)
							{
								// The re-collect check runs only before a fresh read. Stored
								// presence readings and absent placeholders are added whether or
								// not the variable is due to be collected again.
								if (!presenceConditionsVarData.ContainsKey(b.Name) || !presenceConditionsVarData[b.Name].ContainsKey(new PresenceConditionVarKey(v.Name, stringIndices[i].Item2, stringIndices[i].Item1)))
								{
									if (!NeedCollectVar(b.Name, v, varsToBeReCollected, stringIndices[i].Item2 ?? i, stringIndices[i].Item1))
									{
										continue;
									}

									var data = await CollectObjectVariable(v, iii?.Source ?? v.Source, hostInfo, dynamicCompensationSettings, isCancelled, stringIndices[i].Item2 ?? i,
											b.StartIndex, stringIndices[i].Item1, extendedLogging, ignoreCache)
										.ConfigureAwait(false);
									if (data.Data != null && !data.Data.IsUndefined)
									{
										dataList.Add(data);
									}
								}
								else
								{
									dataList.Add(presenceConditionsVarData[b.Name][new PresenceConditionVarKey(v.Name, stringIndices[i].Item2, stringIndices[i].Item1)]);
								}
							}
							else
							{
								if (presenceConditionsVarData.ContainsKey(b.Name) && presenceConditionsVarData[b.Name].ContainsKey(new PresenceConditionVarKey(v.Name, stringIndices[i].Item2, stringIndices[i].Item1)))
								{
									dataList.Add(presenceConditionsVarData[b.Name][new PresenceConditionVarKey(v.Name, stringIndices[i].Item2, stringIndices[i].Item1)]);
								}
								else
								{
									dataList.Add(new VariableData
									{
										Data = new ReceivedData {Value = null, OriginValue = null, Status = null, OriginStatus = null},
										Index = stringIndices[i].Item2 ?? i,
										Source = iii?.Source ?? v.Source,
										StringIndex = stringIndices[i].Item1,
										Var = v,
									});
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// With no view or no presenceConditions every entry is present. Otherwise the variables'
		/// names and values become the script's inputs, and a new engine from the factory evaluates
		/// the condition as a bool.
		/// </summary>
		private bool IsPresent(JObject view, List<VariableData> variables)
		{
			if (view == null)
			{
				return true;
			}

			var equation = view["presenceConditions"]?.Value<string>();

			if (equation == null)
			{
				return true;
			}

			var variableDictionary = new Dictionary<string, object>();
			foreach (var variableData in variables)
			{
				variableDictionary.Add(variableData.Var.Name, variableData.Data.Value);
			}

			var vallalinScriptEngine = _vallalinScriptEngine.Invoke();
			var isPresent = vallalinScriptEngine.Evaluate(equation, variableDictionary);
			return isPresent;
		}
	}
}
