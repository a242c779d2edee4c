using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Common.ApiModels.External;
using Vallalin.Common.Enums;
using Vallalin.Common.Profile;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Redis.Repositories;
using Vallalin.Inventory.Data.State;

namespace Vallalin.SharedLogic.Services
{
    public class DeviceFilterService
    {
        private readonly StateJsonRedisRepository _stateJsonRedisRepository;
        private readonly HostService _hostService;
        private readonly SensorRangeService _sensorRangeService;

        public DeviceFilterService(
            StateJsonRedisRepository stateJsonRedisRepository,
            HostService hostService,
            SensorRangeService sensorRangeService)
        {
            _stateJsonRedisRepository = stateJsonRedisRepository;
            _hostService = hostService;
            _sensorRangeService = sensorRangeService;
        }

        /// <summary>
        /// Get host device main data as a <see cref="DeviceDataModel"/>.
        /// </summary>
        /// <param name="host">Host to fetch state.json.</param>
        /// <param name="filters">Block names and variable names for filtering data. If filters is null or empty, no filter is applied.</param>
        /// <returns>Host device main data as a <see cref="DeviceDataModel"/>. If some problem occurs while reading the state.json file, a <see cref="DeviceDataModel"/> with only "guid" and "status" will be returned.</returns>
        public async Task<DeviceDataModel> GetFilteredData(HostEntity host, IEnumerable<BlockFilterModel> filters, VariableScope? scope = null)
        {
            // Create internal filter dictionary.
            Dictionary<string, HashSet<string>> internalFilters = filters?.ToDictionary(k => k.Name, v => new HashSet<string>(v.Variables ?? Enumerable.Empty<string>(), StringComparer.InvariantCultureIgnoreCase), StringComparer.InvariantCultureIgnoreCase);

            // Read and convert state.json to state info object.
            var stateJson = await _stateJsonRedisRepository.GetStateJson(host.Id).ConfigureAwait(false);
            // A null state info ends the request early with only guid and status set, so a failed
            // or missing state.json still yields a response instead of an error.
            var stateInfo = StateInfo.FromJson(stateJson, false);
            // Collector status is fetched before the null check because the fallback result also
            // needs the status.
            var collectorStatus = await _hostService.GetCollectorStatus(host.Id, host.DeviceMode).ConfigureAwait(false);

            var result = new DeviceDataModel
            {
                Guid = host.Guid,
                Status = Enum.Parse<HostStatus>(collectorStatus.Status, true)
            };

            if (stateInfo == null)
            {
                return result;
            }

            var utcNow = DateTime.UtcNow;

            // A null scope means both scopes are returned, so both timestamps are set; an
            // External-only request omits the sensor timestamp and an Internal-only request omits
            // the inventory timestamp.
            if (scope == null || scope == VariableScope.External)
            {
                // A missing timestamp falls back to the current UTC time rather than staying null,
                // so callers always get a value for the requested scope.
                result.LastInventoryUpdate = stateInfo.Monitoring.LastInvetory ?? utcNow;
            }

            if (scope == null || scope == VariableScope.Internal)
            {
                result.LastSensorsUpdate = stateInfo.Monitoring.LastSensors ?? utcNow;
            }

            result.Blocks = await GetBlocksAsync(stateInfo, internalFilters, scope).ConfigureAwait(false);

            return result;
        }

        private async Task<List<BlockBaseModel>> GetBlocksAsync(StateInfo stateInfo, Dictionary<string, HashSet<string>> filters, VariableScope? scope)
        {
            var result = new List<BlockBaseModel>();
            // Ranges stay null for External-only requests, and CreateVariableModel then attaches
            // no range to any variable.
            Dictionary<int, SensorRangeEntity> ranges = null;

            // Only search for the ranges if there is at least one variable may have range.
            // The condition below avoids the search if all variables are External.
            if (scope == null || scope == VariableScope.Internal)
            {
                // Fetch ranges for this host.
                var rangeList = await _sensorRangeService.GetByHostId(stateInfo.Device.Id).ConfigureAwait(false);

                // Create dictionary (variable.Id, range) from the list of ranges.
                ranges = rangeList.ToDictionary(x => x.ApiVariable.Id);
            }

            // Object blocks are added before list blocks, so the result always lists every object
            // block ahead of every list block.
            var objectBlocks = GetObjectBlocks(stateInfo, filters, ranges, scope);
            var listBlocks = GetListBlocks(stateInfo, filters, ranges, scope);

            result.AddRange(objectBlocks);
            result.AddRange(listBlocks);

            return result;
        }

        /// <summary>
        /// Filter state.json object blocks, read their data and create a list of object blocks models.
        /// </summary>
        /// <param name="stateInfo">Host state object.</param>
        /// <param name="filters">Block names and variable names for filtering data. If filters collection is null or empty, no filter is applied.</param>
        /// <param name="ranges">Variable ranges.</param>
        private static List<ObjectBlockModel> GetObjectBlocks(StateInfo stateInfo, Dictionary<string, HashSet<string>> filters, Dictionary<int, SensorRangeEntity> ranges, VariableScope? scope)
        {
            var result = new List<ObjectBlockModel>();

            // Block names match case-insensitively because the filter dictionary was built with an
            // invariant ignore-case comparer.
            foreach (var objectBlock in stateInfo.ObjectBlocks.Where(x => FilterBlocks(x.Summary.BlockName, filters)))
            {
                var objectBlockModel = new ObjectBlockModel();

                InitializeBlockBase(objectBlockModel, objectBlock.Summary, "OBJECT_BLOCK");

                objectBlockModel.Variables = new List<VariableModel>();

                // A null result here means every variable of the block is allowed; an empty
                // variable list in a filter also allows every variable.
                var allowedBlockVariables = GetAllowedBlockVariables(filters, objectBlock.Summary.BlockName);

                foreach (var objectBlockVariable in objectBlock.Variables.Where(FilterBlockVariables(scope, allowedBlockVariables)))
                {
                    var variableModel = CreateVariableModel(objectBlockVariable, ranges);

                    objectBlockModel.Variables.Add(variableModel);
                }

                // Add if a variable is found.
                if (objectBlockModel.Variables.Any())
                {
                    result.Add(objectBlockModel);
                }
            }

            return result;
        }

        /// <summary>
        /// Filter state.json list blocks, read their data and create a list of list blocks models.
        /// </summary>
        /// <param name="stateInfo">Host state object.</param>
        /// <param name="filters">Block names and variable names for filtering data. If filters collection is null or empty, no filter is applied.</param>
        /// <param name="ranges">Variable ranges.</param>
        private static List<ListBlockModel> GetListBlocks(StateInfo stateInfo, Dictionary<string, HashSet<string>> filters, Dictionary<int, SensorRangeEntity> ranges, VariableScope? scope)
        {
            var result = new List<ListBlockModel>();

            // List block summaries are cast to ObjectBlockSummary to read the block name; the cast
            // throws if a summary is of another type.
            foreach (var listBlock in stateInfo.ListBlocks.Where(x => FilterBlocks(((ObjectBlockSummary)x.Summary).BlockName, filters)))
            {
                var listBlockModel = new ListBlockModel();

                InitializeBlockBase(listBlockModel, listBlock.Summary, "LIST_BLOCK");

                // Count is copied from the summary, so it can differ from the number of items kept
                // after filtering.
                listBlockModel.Count = listBlock.Summary.Count;
                listBlockModel.ListData = new List<ListBlockItemModel>();

                var allowedBlockVariables = GetAllowedBlockVariables(filters, ((ObjectBlockSummary)listBlock.Summary).BlockName);

                foreach (var listBlockItem in listBlock.Items)
                {
                    var listBlockItemModel = new ListBlockItemModel();

                    listBlockItemModel.Status = listBlockItem.Summary.Status;
                    listBlockItemModel.Index = listBlockItem.Summary.Index;
                    listBlockItemModel.StringIndex = listBlockItem.Summary.StringIndex;
                    listBlockItemModel.Variables = new List<VariableModel>();

                    foreach (var listBlockItemVariable in listBlockItem.Variables.Where(FilterBlockVariables(scope, allowedBlockVariables)))
                    {
                        var variableModel = CreateVariableModel(listBlockItemVariable, ranges);

                        listBlockItemModel.Variables.Add(variableModel);
                    }

                    // Add if a variable is found
                    if (listBlockItemModel.Variables.Any())
                    {
                        listBlockModel.ListData.Add(listBlockItemModel);
                    }
                }

                // A block is only returned if filtering leaves at least one item; a block that was
                // requested but is empty after scope filtering disappears from the result.
                if (listBlockModel.ListData.Any())
                {
                    result.Add(listBlockModel);
                }
            }

            return result;
        }

        /// <summary>
        /// Initializes a block base with common data from object block.
        /// </summary>
        /// <param name="blockBaseModel">The new created block base instance.</param>
        /// <param name="objectBlockSummary">State object block.</param>
        /// <param name="blockType">Block type.</param>
        private static void InitializeBlockBase(BlockBaseModel blockBaseModel, ObjectBlockSummary objectBlockSummary, string blockType)
        {
            blockBaseModel.BlockType = blockType;
            blockBaseModel.BlockName = objectBlockSummary.BlockName;
            blockBaseModel.BlockDescription = objectBlockSummary.BlockDescription;
            blockBaseModel.Status = objectBlockSummary.Status;
        }

        private static VariableModel CreateVariableModel(VariableStateInfo objectBlockVariable, Dictionary<int, SensorRangeEntity> ranges)
        {
            var variableModel = new VariableModel();

            variableModel.VarName = objectBlockVariable.Name;
            variableModel.VarType = objectBlockVariable.Type;
            variableModel.ScopeType = objectBlockVariable.Internal.Scope;
            variableModel.VarDescription = objectBlockVariable.Description;
            variableModel.VarUnits = objectBlockVariable.Units;
            variableModel.Value = objectBlockVariable.Value;
            variableModel.Status = objectBlockVariable.Status;

            // If internal id has value and a rule is found.
            if (ranges != null && objectBlockVariable.Internal.Id != null && ranges.TryGetValue(objectBlockVariable.Internal.Id.Value, out SensorRangeEntity range))
            {
                var rangeModel = new RangeModel();

                var mode = range.GetRule();
                rangeModel.Mode = mode;

                // Only Auto and Manual copy thresholds; any other rule leaves all four limits
                // unset while Mode is still reported.
                if (mode == MonitoringRule.Auto)
                {
                    rangeModel.WarningMin = range.WarningMinAuto;
                    rangeModel.WarningMax = range.WarningMaxAuto;
                    rangeModel.CriticalMin = range.CriticalMinAuto;
                    rangeModel.CriticalMax = range.CriticalMaxAuto;
                }
                else if (mode == MonitoringRule.Manual)
                {
                    rangeModel.WarningMin = range.WarningMinManual;
                    rangeModel.WarningMax = range.WarningMaxManual;
                    rangeModel.CriticalMin = range.CriticalMinManual;
                    rangeModel.CriticalMax = range.CriticalMaxManual;
                }

                variableModel.Ranges = rangeModel;
            }

            return variableModel;
        }

        /// <summary>
        /// Checks whether a block name passes the filters. If filters are null or empty, or the block name is in filters clause, returns true.
        /// </summary>
        /// <param name="blockName">The block name to search for.</param>
        /// <param name="filters">Block names and variable names for filtering data.</param>
        private static bool FilterBlocks(string blockName, Dictionary<string, HashSet<string>> filters)
        {
            // An empty filter dictionary means no filtering, and a block not present as a key is
            // excluded once any filter exists.
            return filters == null || !filters.Any() || filters.ContainsKey(blockName);
        }

        /// <summary>
        /// Creates a predicate that filters incoming variable names based on an allowed list of block variables, that is, if null or empty allows any variable name.
        /// </summary>
        /// <param name="allowedBlockVariables">The allowed list of block variables.</param>
        private static Func<VariableStateInfo, bool> FilterBlockVariables(VariableScope? scope, HashSet<string> allowedBlockVariables)
        {
            // The scope test and the name test must both pass; variable names use the filter set's
            // ignore-case comparer.
            return x => (scope == null || x.Internal.Scope == scope) && (allowedBlockVariables == null || !allowedBlockVariables.Any() || allowedBlockVariables.Contains(x.Name));
        }

        /// <summary>
        /// Gets the allowed variable names of a block.
        /// </summary>
        /// <param name="filters">Block names and variable names for filtering data.</param>
        /// <param name="blockName">Block name to look for.</param>
        /// <returns>The allowed variable names of a block.</returns>
        private static HashSet<string> GetAllowedBlockVariables(Dictionary<string, HashSet<string>> filters, string blockName)
        {
            // If filters collection is null or empty, return null. This means all variables are allowed.
            if (filters == null || !filters.Any())
            {
                return null;
            }

            // A block absent from the filters yields null here, which allows every variable; this
            // only matters for blocks that already passed FilterBlocks.
            filters.TryGetValue(blockName, out HashSet<string> allowedVariables);

            return allowedVariables;
        }
    }
}
