/*
 * Turns a StateInfo into the JSON that FromJson reads back, and offers two helpers on the live
 * state. ToJson writes the four VALLALIN: sections, then each object block as an object and each
 * list block as an array whose first entry is its meta summary. It then writes nested device
 * states under their own sections, recursing with the same hideInternal flag. Blocks, items and
 * variables whose tray reference is invalid are left out. When a script engine factory is
 * supplied, blocks or items whose view has a presence condition that evaluates false are left out
 * too. WriteManagementState recomputes management from a profile, and
 * GetVariableAndRelatedBlockByParameterId finds a variable by its parameter id.
 */
using System.Collections.Generic;
using Vallalin.Common.Enums;
using Vallalin.Common.Profile;
using Vallalin.Common.Scripting;
using Vallalin.Dal.Repositories.DeviceProfile;
using Newtonsoft.Json.Linq;
using Vallalin.Inventory.Data.State.Extensions;
using System;
using System.Linq;
using Vallalin.Inventory.Validation.VallalinDb;

namespace Vallalin.Inventory.Data.State
{
    public partial class StateInfo
    {
        /// <summary>
        /// hideInternal drops every _internal_ object, so JSON read back from that output has no
        /// ids and has MayBeProcessed false. Passing no engine factory skips the presence checks.
        /// </summary>
        public JObject ToJson(bool hideInternal = false, Func<IVallalinScriptEngine> vallalinScriptEngine = null)
        {
            var result = new JObject();

            JObject modelJson = CreateModelJson();
            result["VALLALIN:MODEL"] = modelJson;

            JObject deviceJson = CreateDeviceJson();
            result["VALLALIN:DEVICE"] = deviceJson;

            JObject monitoringJson = CreateMonitoringJson();
            result["VALLALIN:MONITORING"] = monitoringJson;

            JObject managementJson = CreateManagmentJson();
            result["VALLALIN:MANAGEMENT"] = managementJson;
            
            foreach (var objectBlock in ObjectBlocks)
            {
                // Only an explicit false from the tray-reference check removes the block; true or
                // null keep it. The presence condition is judged against this block's full
                // variable list, including variables dropped below.
                if (objectBlock.IsTrayRefValid() != false)
                {
                    if (vallalinScriptEngine != null && !IsPresent(vallalinScriptEngine, objectBlock.Summary.View,
                            objectBlock.Variables))
                    {
                        continue;
                    }
                    var objectBlockJson = new JObject();
                    var objectBlockSummary = objectBlock.Summary;
                    var objectBlockSummaryJson = CreateObjectBlockSummaryJson(objectBlockSummary, hideInternal);
                    objectBlockJson["VALLALIN:OBJECT_BLOCK"] = objectBlockSummaryJson;
                    // Variables with IsValidTrayRef false are omitted. Each variable is keyed by
                    // its name, so a later variable with the same name replaces an earlier one.
                    foreach (var variable in objectBlock.Variables.Where(x => x.Internal.IsValidTrayRef != false))
                    {
                        var variableJson = CreateVariableJson(variable, hideInternal);
                        objectBlockJson[variable.Name] = variableJson;
                    }
                    // Blocks are keyed by name at the root. A block named like a VALLALIN: section,
                    // or two blocks with the same name, overwrite each other.
                    result[objectBlockSummary.BlockName] = objectBlockJson;
                }
            }
            
            // An item is kept only if at least one of its variables has a tray reference not
            // marked false and its presence condition, checked with the block's view, holds.
            foreach (var listBlock in ListBlocks.Where(x => x.IsTrayRefValid() != false))
            {
                var arrayJson = new JArray();
                foreach (var item in listBlock.Items.Where(x => x.Variables.Any(y=> y.Internal.IsValidTrayRef != false) && (vallalinScriptEngine == null || IsPresent(vallalinScriptEngine, listBlock.Summary.View, x.Variables))))
                {
                    var itemJson = new JObject();
                    var itemSummary = item.Summary;
                    JObject itemSummaryJson = CreateListBlockItemSummaryJson(itemSummary);
                    itemSummaryJson["index"] = itemSummary.Index;
                    itemSummaryJson["stringIndex"] = itemSummary.StringIndex;
                    itemJson["VALLALIN:LIST_BLOCK"] = itemSummaryJson;
                    foreach (var variable in item.Variables.Where(x => x.Internal.IsValidTrayRef != false))
                    {
                        var variableJson = CreateVariableJson(variable, hideInternal);
                        itemJson[variable.Name] = variableJson;
                    }
                    arrayJson.Add(itemJson);
                }
                // The meta entry is inserted at position 0 only when some item was kept. A list
                // block with no kept items is left out of the JSON entirely, and FromJson, which
                // finds arrays through their items, could not read it back anyway.
                if (arrayJson.Count > 0)
                {
                    var metaSummaryJson = CreateListBlockSummaryJson(listBlock.Summary, hideInternal);
                    var metaSummaryJsonContainer = new JObject();
                    metaSummaryJsonContainer["VALLALIN:LIST_BLOCK_META"] = metaSummaryJson;
                    arrayJson.Insert(0, metaSummaryJsonContainer);
                    result[listBlock.Summary.BlockName] = arrayJson;
                }
            }
            // Nested states are keyed by their device id, and JObject.Add throws if two share an
            // id. They are serialized without the script engine, so their presence conditions are
            // not evaluated.
            if (Jbods.Count > 0)
            {
                var jbodsJsonContainer = new JObject();
                foreach (var jbod in Jbods)
                {
                    jbodsJsonContainer.Add(jbod.Device.Id.ToString(), jbod.ToJson(hideInternal));
                }

                result["VALLALIN:JBODS"] = jbodsJsonContainer;
            }
            if (SoftwareList.Count > 0)
            {
                var softwareJsonContainer = new JObject();
                foreach (var software in SoftwareList)
                {
                    softwareJsonContainer.Add(software.Device.Id.ToString(), software.ToJson(hideInternal));
                }

                result["VALLALIN:SOFTWARE"] = softwareJsonContainer;
            }
            if (Modules.Count > 0)
            {
                var modulesJsonContainer = new JObject();
                foreach (var module in Modules)
                {
                    modulesJsonContainer.Add(module.Device.Id.ToString(), module.ToJson(hideInternal));
                }

                result["VALLALIN:MODULES"] = modulesJsonContainer;
            }
            return result;
        }

        /// <summary>
        /// Replacing Management first drops the flags and URL from any earlier computation, since
        /// InitializeManagementState only fills in what the profile enables.
        /// </summary>
        public void WriteManagementState(ProfileInfo profile, string hostIp)
        {
            Management = new  ManagementStateInfo();
            InitializeManagementState(profile, hostIp);
        }

        /// <summary>
        /// Searches object blocks first, ignoring index and stringIndex, then only list items whose
        /// index and string index both equal the arguments. The first variable whose ParameterId
        /// equals parameterId wins, and a null parameterId matches a variable whose ParameterId is
        /// null. The out values show which kind of block held it: objectBlock for an object block,
        /// listBlock and listBlockItem for a list block. All four are null when nothing matches.
        /// </summary>
        public void GetVariableAndRelatedBlockByParameterId(long? parameterId, int? index, string stringIndex,
            out VariableStateInfo variableStateInfo, out ObjectBlockStateInfo objectBlock, out ListBlockStateInfo listBlock, out ListBlockItem listBlockItem)
        {
            foreach (var objectBlockStateInfo in ObjectBlocks)
            {
                foreach (var variable in objectBlockStateInfo.Variables)
                {
                    if (variable.Internal.ParameterId == parameterId)
                    {
                        variableStateInfo = variable;
                        objectBlock = objectBlockStateInfo;
                        listBlock = null;
                        listBlockItem = null;
                        return;
                    }
                }
            }

            foreach (var listBlockStateInfo in ListBlocks)
            {
                foreach (var item in listBlockStateInfo.Items.Where(x => x.Summary.Index == index && x.Summary.StringIndex == stringIndex))
                {
                    foreach (var variable in item.Variables)
                    {
                        if (variable.Internal.ParameterId == parameterId)
                        {
                            variableStateInfo = variable;
                            listBlock = listBlockStateInfo;
                            listBlockItem = item;
                            objectBlock = null;

                            return;
                        }
                    }   
                }
            }

            variableStateInfo = null;
            objectBlock = null;
            listBlock = null;
            listBlockItem = null;
        }

        private JObject CreateManagmentJson()
        {
            JObject result = new JObject()
            {
                ["web"] = new JObject()
                {
                    { "enabled", Management.WebManagement.Enabled },
                    { "url", Management.WebManagement.Url }
                },
                ["ssh"] = new JObject()
                {
                    { "enabled", Management.SshManagement.Enabled },
                },
                ["kvm"] = new JObject()
                {
                    { "enabled", Management.KvmManagement.Enabled }
                }
            };

            return result;
        }
        /// <summary>
        /// Status is written by enum name ("G"), which the reader parses back ignoring case; null
        /// dates become JSON nulls.
        /// </summary>
        private JObject CreateMonitoringJson()
        {
            var result = new JObject();
            result["lastInventory"] = Monitoring.LastInvetory;
            result["lastSensors"] = Monitoring.LastSensors;
            result["deviceStatus"] = Monitoring.DeviceStatus.ToString("G");
            return result;
        }

        private JObject CreateDeviceJson()
        {
            var result = new JObject();
            result["id"] = Device.Id;
            result["modelName"] = Device.ModelName;
            result["hostType"] = Device.HostType;
            result["profileId"] = Device.ProfileId;
            result["profileName"] = Device.ProfileName;
            result["serialNumber"] = Device.SerialNumber;
            result["ip1"] = Device.Ip1;
            result["ip2"] = Device.Ip2;
            result["title"] = Device.Title;
            result["guid"] = Device.Guid;
            return result;
        }

        private JObject CreateModelJson()
        {
            var result = new JObject();
            result["name"] = Model.Name;
            result["description"] = Model.Description;
            result["formFactor"] = Model.FormFactor;
            return result;
        }
     
        /// <summary>
        /// parentBlockName is omitted when null, and the reader yields null for it either way.
        /// _internal_ carries only mayBeProcessed.
        /// </summary>
        private static JObject CreateObjectBlockSummaryJson(ObjectBlockSummary objectBlockSummary, bool hideInternal)
        {
            var objectBlockSummaryJson = new JObject();
            objectBlockSummaryJson["blockName"] = objectBlockSummary.BlockName;
            if (objectBlockSummary.ParentBlockName != null)
            {
                objectBlockSummaryJson["parentBlockName"] = objectBlockSummary.ParentBlockName;
            }
            objectBlockSummaryJson["blockDescription"] = objectBlockSummary.BlockDescription;
            objectBlockSummaryJson["status"] = objectBlockSummary.Status.ToString("G");
            objectBlockSummaryJson["view"] = objectBlockSummary.View;
            if (!hideInternal)
            {
                JObject internalVariableJson = new JObject();
                internalVariableJson["mayBeProcessed"] = objectBlockSummary.Internal.MayBeProcessed;
                objectBlockSummaryJson["_internal_"] = internalVariableJson;
            }
            
            return objectBlockSummaryJson;
        }

        /// <summary>
        /// Adds count and startIndex to the common block summary, matching
        /// InitializeListBlockSummaryFromJson.
        /// </summary>
        private static JObject CreateListBlockSummaryJson(ListBlockSummary listBlockSummary, bool hideInternal)
        {
            var objectBlockSummaryJson = CreateObjectBlockSummaryJson(listBlockSummary, hideInternal);
            objectBlockSummaryJson["count"] = listBlockSummary.Count;
            objectBlockSummaryJson["startIndex"] = listBlockSummary.StartIndex;
            return objectBlockSummaryJson;
        }

        /// <summary>
        /// Writes status by name plus the item's index and string index, matching
        /// InitializeListBlockItemSummaryFromJson.
        /// </summary>
        private static JObject CreateListBlockItemSummaryJson(ListBlockItemSummary listBlockSummary)
        {
            var summaryJson = new JObject();
            summaryJson["status"] = listBlockSummary.Status.ToString("G");
            summaryJson["index"] = listBlockSummary.Index;
            summaryJson["stringIndex"] = listBlockSummary.StringIndex;
            return summaryJson;
        }

        /// <summary>
        /// value goes through JToken.FromObject, and a null value is written as JSON null; view is
        /// written only when set. Enums are written by name to match the case-insensitive parsing
        /// on read.
        /// </summary>
        private static JObject CreateVariableJson(VariableStateInfo variableInfo, bool hideInternal)
        {
            var variableJson = new JObject();
            variableJson["varName"] = variableInfo.Name;
            variableJson["varUnits"] = variableInfo.Units;
            variableJson["varType"] = variableInfo.Type.ToString("G");
            variableJson["varDescription"] = variableInfo.Description;
            variableJson["value"] = variableInfo.Value != null ? JToken.FromObject(variableInfo.Value) : null;
            variableJson["status"] = variableInfo.Status.ToString("G");
            if (variableInfo.View != null)
            {
                variableJson["view"] = variableInfo.View;
            }
            if (!hideInternal)
            {
                var internalVariableJson = new JObject();
                internalVariableJson["id"] = variableInfo.Internal.Id;
                internalVariableJson["parameterId"] = variableInfo.Internal.ParameterId;
                internalVariableJson["nature"] = variableInfo.Internal.Nature.ToString("G");
                internalVariableJson["isValidTrayRef"] = variableInfo.Internal.IsValidTrayRef;
                internalVariableJson["scope"] = variableInfo.Internal.Scope.ToString("G");
                variableJson["_internal_"] = internalVariableJson;
            }
            return variableJson;
        }

        /// <summary>
        /// With no view, or no presenceConditions string, the block or item counts as present.
        /// Otherwise the condition is evaluated over a map of variable names to their values; two
        /// variables with the same name make Dictionary.Add throw ArgumentException. The factory is
        /// invoked on every evaluation.
        /// </summary>
        private bool IsPresent(Func<IVallalinScriptEngine> vallalinScriptEngine, JObject view, List<VariableStateInfo> vars)
        {
            if (view == null)
            {
                return true;
            }

            var presenseCondition = view["presenceConditions"]?.Value<string>();
            if (presenseCondition == null)
            {
                return true;
            }
            var varsMap = new Dictionary<string, Object>();
            foreach (var variableStateInfo in vars)
            {
                varsMap.Add(variableStateInfo.Name, variableStateInfo.Value);
            }

            var engine = vallalinScriptEngine.Invoke();
            var result = engine.Evaluate(presenseCondition, varsMap);
            return result;
        }
    }
}
