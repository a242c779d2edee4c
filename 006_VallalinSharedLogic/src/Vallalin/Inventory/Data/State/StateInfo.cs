/*
 * Holds one host's monitoring state and converts it to and from JSON. The state has three parts:
 * device data, monitoring statuses, and a list of named blocks, where each block has plain
 * variables and indexed list items. FromModel builds the state from database entities. It groups
 * variables into blocks by the block name taken from each global unique id, and into list items by
 * the parameter index. FromJson reads the same shape back, accepting block data either under a
 * "metrics" key or at the JSON root. ToJson always writes blocks under "metrics", so its output
 * takes the first branch when read back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vallalin.Common.Enums;
using Vallalin.Dal.DB.Entities;
using Vallalin.SharedLogic;
using Vallalin.SharedLogic.Extensions;
using Vallalin.SharedLogic.State;
using Vallalin.SharedLogic.Types;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ValueType = Vallalin.Common.Enums.ValueType;

namespace QuasaVo.Processor.State
{
    public class StateInfo
    {
        public DeviceStateInfo Device { get; } = new DeviceStateInfo();

        public MonitoringStateInfo Monitoring { get; } = new MonitoringStateInfo();

        #region Variables

        /// <summary>
        /// Blocks keep insertion order. ToJson keys blocks by BlockName, so two blocks with the
        /// same name leave only the later one in the output.
        /// </summary>
        public List<BlockStateInfo> ObjectBlocks { get; } = new List<BlockStateInfo>();

        #endregion

        /// <summary>
        /// Both statuses stay Undefined unless FromModel or a monitoring section in FromJson sets
        /// them.
        /// </summary>
        public StateInfo()
        {
            Monitoring.DeviceStatus = HostStatus.Undefined;
            Monitoring.AgentStatus = AgentStatus.Undefined;
        }

        /// <summary>
        /// Fills the device first, then monitoring, then blocks. The device step also reads
        /// profile.json from the working directory, so this throws if that file is missing or its
        /// root is not a JSON object.
        /// </summary>
        public static StateInfo FromModel(IList<VariableEntity> existingVariables, IList<HostConfigurationEntity> existingConfigurations, HostEntity host)
        {
            var result = new StateInfo();
            InitializeDeviceFromModel(result, host);
            InitializeMonitoringFromModel(result, host);
            InitializeObjectBlocksFromModel(result, existingVariables, existingConfigurations);

            return result;
        }

        /// <summary>
        /// A null json yields a state with Undefined statuses and no blocks. A missing device or
        /// monitoring section leaves that part at its defaults.
        /// </summary>
        public static StateInfo FromJson(JObject json)
        {
            var result = new StateInfo();
            if (json != null)
            {
                //Device
                if (json["ARM:DEVICE"] is JObject device)
                {
                    InitializeDeviceFromJson(result, device);
                }

                //Monitoring
                if (json["ARM:MONITORING"] is JObject monitoring)
                {
                    InitializeMonitoringFromJson(result, monitoring);
                }

                // "metrics": { - старый способ парсинга
                if (json["metrics"] is JObject metrics)
                {
                    InitializeMetricsFromJson(result, metrics);
                }
                // Новый формат содержит блоки и переменные прямо в корне json
                else
                {
                    // In the root-level form, the ARM:DEVICE and ARM:MONITORING sections are also
                    // visited as blocks. Their primitive fields are skipped by the empty-token
                    // check, but each section still becomes a block named after its key.
                    InitializeMetricsFromJson(result, json);
                }
            }

            return result;
        }

        /// <summary>
        /// Writes each block's variables as properties named by variable name, next to an ARM:BLOCK
        /// summary. List items go in an object with scope itemsList, which is the marker
        /// InitializeMetricsFromJson uses to find them.
        /// </summary>
        public JObject ToJson()
        {
            var result = new JObject();

            // device section
            var device = CreateDeviceJson();
            result["ARM:DEVICE"] = device;

            // monitoring section
            var monitoring = CreateMonitoringJson();
            result["ARM:MONITORING"] = monitoring;

            // metrics section
            var metrics = new JObject();

            foreach (var objectBlock in ObjectBlocks)
            {
                var b = new JObject();

                var objectBlockSummary = objectBlock.Summary;
                var blockSummaryJson = CreateObjectBlockSummaryJson(objectBlockSummary);            
                b["ARM:BLOCK"] = blockSummaryJson;

                foreach (var variableInfo in objectBlock.Variables)
                {
                    var variable = CreateVariableJson(variableInfo);                
                    // Variable keys share one object with ARM:BLOCK and items. The indexer
                    // replaces an existing key, so the later write wins.
                    b[variableInfo.Name] = variable;
                }

                var __items__ = new JArray();
                foreach (var listItemInfo in objectBlock.Items)
                {
                    var item = new JObject();
                    item["index"] = listItemInfo.Index;
                    var itemSummary = CreateListItemSummaryJson(listItemInfo.Summary);
                    item["ARM:LIST_ITEM"] = itemSummary;
                    
                    foreach (var variableInfo in listItemInfo.Items)
                    {
                        var variable = CreateVariableJson(variableInfo);            
                        item[variableInfo.Name] = variable;
                    }
                    __items__.Add(item);
                }

                // The items entry is omitted for blocks without list items; reading back gives an
                // empty Items list in both cases.
                if (__items__.Count > 0)
                {
                    // list items
                    var __items = new JObject();
                    __items["value"] = __items__;
                    __items["scope"] = "itemsList";

                    b["items"] = __items;
                }

                metrics[objectBlockSummary.BlockName] = b;
            }
            result["metrics"] = metrics;

            return result;
        }

        private static JObject CreateObjectBlockSummaryJson(ObjectBlockSummary objectBlockSummary)
        {
            var blockSummaryJson = new JObject();
            // ToString("G") writes the enum member name, which Enum.Parse accepts on the way back,
            // case-sensitively for block statuses.
            blockSummaryJson["status"] = objectBlockSummary.Status.ToString("G");
            blockSummaryJson["blockName"] = objectBlockSummary.BlockName;

            return blockSummaryJson;
        }

        private static JObject CreateListItemSummaryJson(ListItemSummary listItemSummary)
        {
            var itemSummary = new JObject();
            // A null summary produces an empty object. Reading that back still creates a
            // ListItemSummary, with default statuses.
            if (listItemSummary != null)
            {
                itemSummary["status"] = listItemSummary.Status.ToString("G");
                itemSummary["inventoryStatus"] = listItemSummary.InventoryStatus.ToString("G");
            }

            return itemSummary;
        }

        private static JObject CreateVariableJson(VariableStateInfo variableInfo)
        {
            var variable = new JObject();
            
            variable["name"] = variableInfo.Name;
            variable["units"] = variableInfo.Units;
            variable["type"] = variableInfo.Type.ToString("G");
            variable["description"] = variableInfo.Description;
            // JToken.FromObject keeps non-string values typed. GetVariableFromJObject reads value
            // back with Value<string>, so after a round trip Value holds a string.
            variable["value"] = variableInfo.Value != null ? JToken.FromObject(variableInfo.Value) : null;
            variable["status"] = variableInfo.Status.ToString("G");
            variable["measurementTime"] = variableInfo.MeasurementTime;
            variable["borderConditions"] = variableInfo.BorderConditions;
            // Scope is what InitializeMetricsFromJson filters on: only sensor, inventory and
            // dynamic are read back as variables.
            variable["scope"] = variableInfo.Scope;

            return variable;
        }

        /// <summary>
        /// Treats each property whose value is an object as a block and ignores non-object
        /// properties. Inside a block, ARM:BLOCK supplies the summary, tokens without children are
        /// skipped, and the scope field decides whether an entry is a variable or the list of
        /// items. Entries with any other scope, or none, are dropped.
        /// </summary>
        private static void InitializeMetricsFromJson(StateInfo stateInfo, JObject metrics)
        {
            // metrics
            foreach (var item in metrics)
            {
                if (item.Value is JObject block)
                {
                    var block1 = new BlockStateInfo
                    {
                        Variables = new List<VariableStateInfo>(),
                        Items = new List<ListBlockInfo>(),
                       
                    };

                    // Блок без summary
                    block1.Summary = new ObjectBlockSummary
                    {
                        Status = HostStatus.Ok,
                        BlockName = item.Key
                    };

                    // Set once ARM:BLOCK is seen. If it never is, the block keeps an Ok summary
                    // named after its JSON key.
                    bool __status_found = false;

                    foreach (var variable in block)
                    {
                        if (variable.Key == "ARM:BLOCK")
                        {
                            block1.Summary = new ObjectBlockSummary();
                            var status = variable.Value["status"]?.Value<string>();
                            // A missing status gives null here, and Enum.Parse then throws, which
                            // fails the whole parse.
                            block1.Summary.Status = (HostStatus)Enum.Parse(typeof(HostStatus), status);

                            // The block name comes from the summary, not from the property key,
                            // and is null if blockName is absent.
                            block1.Summary.BlockName = variable.Value["blockName"]?.Value<string>();

                            __status_found = true;
                            continue;
                        }

                        // Primitive values and empty objects or arrays enumerate no children, so
                        // they are skipped before the scope lookup.
                        if (variable.Value.Count() == 0)
                            continue;

                        string scope = variable.Value["scope"]?.Value<string>();    //scope - это статус сенсора, types.cs, VariableScope
                        if (scope == "sensor" || scope == "inventory" || scope == "dynamic")
                        {
                            var v = GetVariableFromJObject(variable.Value, scope);
                            v.Name = variable.Key;
                            block1.Variables.Add(v);
                        }
                        
                        if (scope == "itemsList")
                        {
                            if (variable.Value["value"] is JArray items)
                            {
                                // Each element is read as an object of named properties. Iterating
                                // it yields JProperty tokens, and iterating each property yields
                                // its single value.
                                foreach (var se in items)
                                {
                                    var tmpitem = new List<VariableStateInfo>();
                                    foreach (var ser in se)
                                    {
                                        foreach (var seri in ser)
                                        {
                                            // Skips primitive values such as index, so only
                                            // object-valued properties reach the scope check. The
                                            // ARM:LIST_ITEM summary has no scope, so it is not
                                            // added here and is handled below.
                                            if (seri.Count() == 0)
                                                continue;

                                            if (seri is JObject variable01)
                                            {
                                                string scope1 = seri["scope"]?.Value<string>();

                                                if (scope1 == "sensor" || scope1 == "inventory" || scope1 == "dynamic")
                                                {
                                                    var v = GetVariableFromJObject(seri, scope1);
                                                    // The variable's name is the property key, not a
                                                    // field inside the value.
                                                    v.Name = ((JProperty)ser).Name;
                                                    tmpitem.Add(v);
                                                }
                                                
                                            }
                                        }
                                    }
                                    // Index is null when the index key is absent.
                                    var myItem = new ListBlockInfo
                                    {
                                        Items = tmpitem,
                                        Index = se["index"]?.Value<int>()
                                    };
                                    var myItemSummaryJobj = se["ARM:LIST_ITEM"];
                                    if (myItemSummaryJobj != null)
                                    {
                                        var statusString = myItemSummaryJobj["status"]?.Value<string>();
                                        var inventoryStatusString = myItemSummaryJobj["inventoryStatus"]?.Value<string>();
                                        var summary = new ListItemSummary();
                                        // Each status is parsed only when present, so a missing
                                        // one keeps the ListItemSummary default.
                                        if (statusString != null)
                                        {
                                            summary.Status = (HostStatus)Enum.Parse(typeof(HostStatus), statusString);
                                        }
                                        if (inventoryStatusString != null)
                                        {
                                            summary.InventoryStatus = (HostStatus)Enum.Parse(typeof(HostStatus), inventoryStatusString);
                                        }

                                        myItem.Summary = summary;
                                    }
                                    block1.Items.Add(myItem);
                                }
                            }
                        }
                    }

                    if (!__status_found)
                    {
                        // Блок без summary
                        block1.Summary = new ObjectBlockSummary
                        {
                            Status = HostStatus.Ok,
                            BlockName = item.Key
                        };
                    }
                    
                    stateInfo.ObjectBlocks.Add(block1);
                }
            }
        }

        /// <summary>
        /// Converts one variable object. type must be present and be a ValueType name.
        /// borderConditions and measurementTime must be present, because their nullable results are
        /// unwrapped with .Value, which throws on null.
        /// </summary>
        private static VariableStateInfo GetVariableFromJObject(JToken v, string scope)
        {
            string description = v["description"]?.Value<string>();
            var units = v["units"]?.Value<string>();
            string type = v["type"]?.Value<string>();
            ValueType vtype = (ValueType)Enum.Parse(typeof(ValueType), type);
            var bordercond = v["borderConditions"]?.Value<bool>();
            string value = v["value"]?.Value<string>();
            // For example, an inventory variable whose value is "" or absent becomes N\A, while a
            // sensor variable with no value keeps null.
            if (string.IsNullOrEmpty(value) && scope == "inventory")
            {
                 value = "N\\A";
            }
            var mtime = v["measurementTime"]?.Value<DateTime>();
            var status1 = v["status"]?.Value<string>();
            // An absent or empty status counts as Ok instead of reaching Enum.Parse.
            var status1_ = string.IsNullOrEmpty(status1) ? HostStatus.Ok : (HostStatus)Enum.Parse(typeof(HostStatus), status1);

            var vv = new VariableStateInfo
            {
                Description = description,
                Units = units,
                BorderConditions = bordercond.Value,
                Type = vtype,
                Value = value,
                MeasurementTime = mtime.Value,
                Status = status1_,
                Scope = scope,
            };

            return vv;
        }

        private static void InitializeDeviceFromJson(StateInfo stateInfo, JObject device)
        {
            // A missing id becomes 0 and a missing guid becomes Guid.Empty, but a present,
            // malformed guid makes Guid.Parse throw.
            stateInfo.Device.Id = device["id"]?.Value<int>() ?? 0;
            stateInfo.Device.SerialNumber = device["serialNumber"]?.Value<string>();
            stateInfo.Device.Ip = device["ip"]?.Value<string>();
            stateInfo.Device.Title = device["title"]?.Value<string>();
            var guid = device["guid"]?.Value<string>() ?? Guid.Empty.ToString();
            stateInfo.Device.Guid = Guid.Parse(guid);
            // activationStatus and view are written by CreateDeviceJson but not read here.
            stateInfo.Device.OsVersion = device["osVersion"]?.Value<string>();
        }

        private static void InitializeMonitoringFromJson(StateInfo stateInfo, JObject monitoring)
        {
            stateInfo.Monitoring.LastMetrics = monitoring["lastMetrics"]?.Value<DateTime?>();
            // Parsing ignores case. An absent status passes null, and Enum.Parse then throws.
            stateInfo.Monitoring.DeviceStatus = Enum.Parse<HostStatus>(monitoring["deviceStatus"]?.Value<string>(), true);
            stateInfo.Monitoring.AgentStatus = Enum.Parse<AgentStatus>(monitoring["agentStatus"]?.Value<string>(), true);
        }

        private static void InitializeDeviceFromModel(StateInfo stateInfo, HostEntity host)
        {
            stateInfo.Device.ActivationStatus = host.ActivationStatus;
            stateInfo.Device.Guid = host.Guid;
            stateInfo.Device.Id = host.Id;
            stateInfo.Device.Ip = host.IpAddress;
            stateInfo.Device.OsVersion = host.OsVersion;
            stateInfo.Device.SerialNumber = host.SerialNumber;
            stateInfo.Device.Title = host.Name;

            // Device.View comes from profile.json in the working directory, not from the host
            // entity.
            stateInfo.FillDeviceViewFromProfileFile();
        }
        
        private static void InitializeMonitoringFromModel(StateInfo stateInfo, HostEntity host)
        {
            stateInfo.Monitoring.AgentStatus = host.GetAgentState();
            stateInfo.Monitoring.DeviceStatus = host.GetState();
            stateInfo.Monitoring.LastMetrics = host.LastMetrics;
        }

        /// <summary>
        /// Creates each block on first use, keyed by the block name decoded from a variable's
        /// global unique id and matched by exact name. Each configuration of a variable adds one
        /// VariableStateInfo. Without a parameter index it joins the block's own variables; with
        /// one it joins the list item of that index. A variable with no configurations still
        /// creates its block, which may stay empty.
        /// </summary>
        private static void InitializeObjectBlocksFromModel(StateInfo stateInfo, IList<VariableEntity> existingVariables, IList<HostConfigurationEntity> existingConfigurations)
        {
            foreach (var existingVariable in existingVariables)
            {
                var blockName = GlobalUniqueIdManager.GetBlockName(existingVariable.GlobalUniqueId);
                var blockInfo = stateInfo.ObjectBlocks.FirstOrDefault(x => x.Summary.BlockName == blockName);
                if (blockInfo == null)
                {
                    blockInfo = new BlockStateInfo();
                    // The summary status is left at its default here, whereas FromJson sets Ok for
                    // blocks without a summary.
                    blockInfo.Summary = new ObjectBlockSummary();
                    blockInfo.Summary.BlockName = blockName;
                    blockInfo.Items = new List<ListBlockInfo>();
                    blockInfo.Variables = new List<VariableStateInfo>();

                    stateInfo.ObjectBlocks.Add(blockInfo);
                }

                // Scans every configuration once per variable, so the cost grows with variables
                // times configurations.
                var configurationsForCurrentVariable = existingConfigurations.Where(x => x.ArmParameter.VariableId == existingVariable.Id).ToList();
                foreach (var configurationForCurrentVariable in configurationsForCurrentVariable)
                {
                    if (!configurationForCurrentVariable.ArmParameter.Index.HasValue)
                    {
                        blockInfo.Variables.Add(new VariableStateInfo
                        {
                            Description = existingVariable.Description,
                            Units = existingVariable.Units,
                            BorderConditions = existingVariable.BorderConditions,
                            Type = Enum.Parse<ValueType>(existingVariable.Type, true),
                            Value = configurationForCurrentVariable.CurrentValue,
                            Status = configurationForCurrentVariable.GetState(),
                            Scope = existingVariable.Scope, //sensor/inventory/dynamic
                            Name = GlobalUniqueIdManager.GetVarName(existingVariable.GlobalUniqueId)
                            //MeasurementTime не указано.
                        });
                    }
                    else
                    {
                        // Example: variable A with indices 0 and 1 plus variable B with index 0
                        // give two list items. Item 0 holds A and B; item 1 holds A.
                        var listItem = blockInfo.Items.FirstOrDefault(x => x.Index == configurationForCurrentVariable.ArmParameter.Index);
                        if (listItem == null)
                        {
                            listItem = new ListBlockInfo
                            {
                                Index = configurationForCurrentVariable.ArmParameter.Index,
                                Summary = new ListItemSummary { },
                                Items = new List<VariableStateInfo>()
                            };

                            // New items are appended in first-seen order, not sorted by index.
                            blockInfo.Items.Add(listItem);
                        }

                        listItem.Items.Add(new VariableStateInfo
                        {
                            Description = existingVariable.Description,
                            Units = existingVariable.Units,
                            BorderConditions = existingVariable.BorderConditions,
                            Type = Enum.Parse<ValueType>(existingVariable.Type, true),
                            Value = configurationForCurrentVariable.CurrentValue,
                            Status = configurationForCurrentVariable.GetState(),
                            Scope = existingVariable.Scope,
                            Name = GlobalUniqueIdManager.GetVarName(existingVariable.GlobalUniqueId)
                        });
                    }
                }
            }
        }

        private JObject CreateMonitoringJson()
        {
            var monitoring = new JObject();
            // A null LastMetrics is written as JSON null, which FromJson reads back as null
            // through Value<DateTime?>.
            monitoring["lastMetrics"] = Monitoring.LastMetrics;
            monitoring["deviceStatus"] = Monitoring.DeviceStatus.ToString("G");
            monitoring["agentStatus"] = Monitoring.AgentStatus.ToString("G");

            return monitoring;
        }

        private JObject CreateDeviceJson()
        {
            var device = new JObject();
            device["id"] = Device.Id;
            device["serialNumber"] = Device.SerialNumber;
            device["osVersion"] = Device.OsVersion;
            device["ip"] = Device.Ip;
            device["title"] = Device.Title;
            device["guid"] = Device.Guid;
            device["activationStatus"] = Device.ActivationStatus;

            // view is omitted when no profile was loaded, as for states built by FromJson.
            if (Device.View != null)
            {
                device["view"] = Device.View;
            }

            return device;
        }

        /// <summary>
        /// Replaces Device.View with the root of profile.json, opened relative to the working
        /// directory and read in full on every call. A missing file throws, and a root that is not
        /// a JSON object fails the cast.
        /// </summary>
        public void FillDeviceViewFromProfileFile()
        {
            using (StreamReader file = File.OpenText("profile.json"))
            using (JsonTextReader reader = new JsonTextReader(file))
            {
                JObject profile = (JObject)JToken.ReadFrom(reader);
                Device.View = profile;
            }
        }
    }
}
