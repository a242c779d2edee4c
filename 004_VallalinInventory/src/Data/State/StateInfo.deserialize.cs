/*
 * Rebuilds a StateInfo from the JSON layout that ToJson writes. FromJson fills the model, device,
 * monitoring and management sections from their VALLALIN: objects. It then finds object blocks and
 * list blocks by searching for their marker properties anywhere in the tree, and hands each one to
 * a parser that adds to the shared result. Variables are found the same way, through their varName
 * property, and each becomes a VariableStateInfo. Entries under VALLALIN:JBODS, VALLALIN:SOFTWARE
 * and VALLALIN:MODULES are parsed by recursive calls with the sub-device flag set and appended to
 * the matching lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vallalin.Common.Enums;
using Vallalin.Dal.DB.Enums;
using Vallalin.Common.Profile;
using Newtonsoft.Json.Linq;
using Vallalin.Inventory.Data.State.Extensions;

namespace Vallalin.Inventory.Data.State
{
    public partial class StateInfo
    {
        /// <summary>
        /// A null json returns an empty StateInfo whose status comes from the parameterless
        /// constructor. The flag is true only in the recursive calls below, where it turns off the
        /// depth filter that keeps host-level blocks apart from those of nested devices.
        /// </summary>
        public static StateInfo FromJson(JObject json, bool isJbodOrSoftwareOrModule = false)
        {
            var result = new StateInfo();
            if (json != null)
            {
                // Each section is optional; a missing key or a value that is not an object leaves
                // that part at its initial values.
                if (json["VALLALIN:MODEL"] is JObject model)
                {
                    InitializeModelFromJson(result, model);
                }
                if (json["VALLALIN:DEVICE"] is JObject device)
                {
                    InitializeDeviceFromJson(result, device);
                }
                if (json["VALLALIN:MONITORING"] is JObject monitoring)
                {
                    InitializeMonitoringFromJson(result, monitoring);
                }
                if (json["VALLALIN:MANAGEMENT"] is JObject management)
                {
                    InitializeManagementFromJson(result, management);
                }
                // Для жбода, программ, модулей идет иной путь инициализации
                // Игнорим объектные блоки из жбода, программ, модулей, так как для них другое место в json 
                // Должны выискать объектные блоки только хоста, объектные блоки жбодов/модулей/программ иницилизируются отдельно
                IEnumerable<JObject> objectsWithClasses =
                    json.SelectTokens("$..VALLALIN:OBJECT_BLOCK").Where(x => x.Parent != null)
                    .Select(x => x.Parent.Parent).OfType<JObject>();
                // The search returns the value of each marker: its Parent is the property and
                // Parent.Parent is the block object. For the host, a block object must sit
                // directly under the root, so its property's parent is the root, whose Parent is
                // null. A block inside VALLALIN:JBODS lies several levels deeper and is dropped
                // here. For a nested device the passed object still has ancestors in the full
                // tree, so this test would reject everything and is skipped.
                if (!isJbodOrSoftwareOrModule)
                {
                    objectsWithClasses = objectsWithClasses.Where(x =>
                        x?.Parent?.Parent != null && x.Parent.Parent.Parent == null);
                }
                foreach (var block in objectsWithClasses)
                {
                    InitializeObjectBlockFromJson(result, block);
                }
                // Должны выискать групповые блоки только хоста, групповые блоки жбодов/модулей/программ инициализируются отдельно
                IEnumerable<JArray> arrayWithClasses = json.SelectTokens("$..VALLALIN:LIST_BLOCK").Where(x => x.Parent?.Parent != null).Select(x => x.Parent.Parent.Parent).Distinct().OfType<JArray>();
                // Here the marker sits in each item object, so Parent.Parent.Parent is the array,
                // and Distinct collapses the repeats from items of the same array. The meta item
                // uses a different property name, so an array with no regular items is never
                // found. The same root test is then applied to the array.
                if (!isJbodOrSoftwareOrModule)
                {
                    arrayWithClasses = arrayWithClasses.Where(x =>
                        x?.Parent?.Parent != null && x.Parent.Parent.Parent == null);
                }
                foreach (var arrayBlock in arrayWithClasses)
                {
                    InitializeListBlockFromJson(result, arrayBlock);
                }
                // Child keys are ignored; each child object is parsed with the flag set and
                // appended in property order. A value that is not a JSON object makes the cast
                // throw InvalidCastException.
                if (json.ContainsKey("VALLALIN:JBODS"))
                {
                    var jbodsJson = (JObject) json["VALLALIN:JBODS"];
                    if (jbodsJson != null)
                        foreach (var jbodJson in jbodsJson)
                        {
                            var jbod = FromJson((JObject)jbodJson.Value, true);
                            result.Jbods.Add(jbod);
                        }
                }
                // Same pattern as the JBOD section, filling SoftwareList.
                if (json.ContainsKey("VALLALIN:SOFTWARE"))
                {
                    var softwareJson = (JObject) json["VALLALIN:SOFTWARE"];
                    if (softwareJson != null)
                        foreach (var softwareItemJson in softwareJson)
                        {
                            var softwareInfo = FromJson((JObject)softwareItemJson.Value, true);
                            result.SoftwareList.Add(softwareInfo);
                        }
                }
                // Same pattern again, filling Modules.
                if (json.ContainsKey("VALLALIN:MODULES"))
                {
                    var modulesJson = (JObject) json["VALLALIN:MODULES"];
                    if (modulesJson != null)
                        foreach (var moduleJson in modulesJson)
                        {
                            var moduleInfo = FromJson((JObject)moduleJson.Value, true);
                            result.Modules.Add(moduleInfo);
                        }
                }
            }

            return result;
        }

        /// <summary>
        /// An absent key leaves the matching property null.
        /// </summary>
        private static void InitializeModelFromJson(StateInfo stateInfo, JObject model)
        {
            stateInfo.Model.Name = model["name"]?.Value<string>();
            stateInfo.Model.Description = model["description"]?.Value<string>();
            stateInfo.Model.FormFactor = model["formFactor"]?.Value<string>();
        }

        /// <summary>
        /// A missing id or profileId becomes 0, and a missing guid becomes Guid.Empty. A guid
        /// string that is not a valid GUID makes Guid.Parse throw FormatException.
        /// </summary>
        private static void InitializeDeviceFromJson(StateInfo stateInfo, JObject device)
        {
            stateInfo.Device.Id = device["id"]?.Value<int>() ?? 0;
            stateInfo.Device.ModelName = device["modelName"]?.Value<string>();
            stateInfo.Device.HostType = device["hostType"]?.Value<string>();
            stateInfo.Device.ProfileId = device["profileId"]?.Value<int>() ?? 0;
            stateInfo.Device.ProfileName = device["profileName"]?.Value<string>();

            stateInfo.Device.SerialNumber = device["serialNumber"]?.Value<string>();
            stateInfo.Device.Ip1 = device["ip1"]?.Value<string>();
            stateInfo.Device.Ip2 = device["ip2"]?.Value<string>();
            stateInfo.Device.Title = device["title"]?.Value<string>();
            stateInfo.Device.Guid = Guid.Parse(device["guid"]?.Value<string>() ?? Guid.Empty.ToString());
        }

        /// <summary>
        /// Overwrites the off status set by the constructor. deviceStatus is required whenever this
        /// section exists: a missing value passes null to Enum.Parse, which throws, and an unknown
        /// name throws too. Matching ignores case.
        /// </summary>
        private static void InitializeMonitoringFromJson(StateInfo stateInfo, JObject monitoring)
        {
            stateInfo.Monitoring.LastInvetory = monitoring["lastInventory"]?.Value<DateTime?>();
            stateInfo.Monitoring.LastSensors = monitoring["lastSensors"]?.Value<DateTime?>();
            stateInfo.Monitoring.DeviceStatus = Enum.Parse<HostStatus>(monitoring["deviceStatus"]?.Value<string>(), true);
        }

        private static void InitializeManagementFromJson(StateInfo stateInfo, JObject management)
        {
            // Each flag is false when its sub-object or key is missing.
            stateInfo.Management.SshManagement.Enabled = management["ssh"]?["enabled"]?.Value<bool>() ?? false;
            stateInfo.Management.WebManagement.Enabled = management["web"]?["enabled"]?.Value<bool>() ?? false;
            stateInfo.Management.WebManagement.Url = management["web"]?["url"]?.Value<string>();
            stateInfo.Management.KvmManagement.Enabled = management["kvm"]?["enabled"]?.Value<bool>() ?? false;
        }

        /// <summary>
        /// Used for object blocks and, through InitializeListBlockSummaryFromJson, for list-block
        /// meta. status is required, as in the monitoring section. A missing _internal_ object
        /// leaves MayBeProcessed false, which is what JSON written with hideInternal produces.
        /// </summary>
        private static void InitializeObjectBlockSummaryFromJson(ObjectBlockSummary summary, JToken summaryJson)
        {
            summary.BlockName = summaryJson["blockName"]?.Value<string>();
            summary.ParentBlockName = summaryJson["parentBlockName"]?.Value<string>();
            summary.BlockDescription = summaryJson["blockDescription"]?.Value<string>();
            summary.Status = Enum.Parse<HostStatus>(summaryJson["status"]?.Value<string>(), true);
            summary.View = summaryJson["view"] as JObject;
            summary.Internal = new  SummaryInternal();
            if (summaryJson["_internal_"] != null)
            {
                summary.Internal.MayBeProcessed = summaryJson["_internal_"]["mayBeProcessed"]?.Value<bool>() ?? false;
            }
        }

        /// <summary>
        /// Index falls back to 0 and StringIndex to null; status is required and is parsed ignoring
        /// case.
        /// </summary>
        private static void InitializeListBlockItemSummaryFromJson(ListBlockItemSummary summary, JToken summaryJson)
        {
            summary.Status = Enum.Parse<HostStatus>(summaryJson["status"]?.Value<string>(), true);;
            summary.Index = summaryJson["index"]?.Value<int>() ?? 0;
            summary.StringIndex = summaryJson["stringIndex"]?.Value<string>();
        }

        /// <summary>
        /// Fills the inherited block fields first, then the list-only count and startIndex, each 0
        /// when absent.
        /// </summary>
        private static void InitializeListBlockSummaryFromJson(ListBlockSummary summary, JObject summaryJson)
        {
            InitializeObjectBlockSummaryFromJson(summary, summaryJson);
            summary.Count = summaryJson["count"]?.Value<int>() ?? 0;
            summary.StartIndex = summaryJson["startIndex"]?.Value<int>() ?? 0;
        }

        /// <summary>
        /// Builds one variable from its JSON object. varType and status must name members of their
        /// enums (case ignored), or Enum.Parse throws. value is converted with
        /// ToObject&lt;object&gt;, so its CLR type follows the JSON token. The _internal_ part is
        /// read only when present. In that case nature and scope are required in the same way,
        /// while id, parameterId and isValidTrayRef may be missing and stay null.
        /// </summary>
        private static VariableStateInfo CreateVariableFromJson(JObject variable)
        {
            JToken internalJson;
            var result = new VariableStateInfo
            {
                Name = variable["varName"]?.Value<string>(),
                Units = variable["varUnits"]?.Value<string>(),
                View = variable["view"] as JObject,
                Type = Enum.Parse<Vallalin.Common.Enums.ValueType>(variable["varType"]?.Value<string>(), true),
                Description = variable["varDescription"]?.Value<string>(),
                Value = variable["value"]?.ToObject<object>(),
                Status = Enum.Parse<HostStatus>(variable["status"]?.Value<string>(), true),
                Internal = new  VariableStateInfoInternal()
            };
            internalJson = variable["_internal_"];
            if (internalJson != null)
            {
                result.Internal.Id = internalJson["id"]?.Value<int?>();
                result.Internal.ParameterId = internalJson["parameterId"]?.Value<long?>();
                result.Internal.Nature = Enum.Parse<Nature>(internalJson["nature"]?.Value<string>(), true);
                result.Internal.IsValidTrayRef = internalJson["isValidTrayRef"]?.Value<bool?>();
                result.Internal.Scope = Enum.Parse<VariableScope>(internalJson["scope"]?.Value<string>(), true);
            }

            return result;
        }

        /// <summary>
        /// Adds one ObjectBlockStateInfo per call. Summary is assigned only when the block carries
        /// its VALLALIN:OBJECT_BLOCK marker; otherwise it keeps whatever value a new
        /// ObjectBlockStateInfo starts with.
        /// </summary>
        private static void InitializeObjectBlockFromJson(StateInfo stateInfo, JObject objectBlock)
        {
            var blockState = new ObjectBlockStateInfo();
            blockState.Variables = new List<VariableStateInfo>();

            var blockSummary = new ObjectBlockSummary();
            if (objectBlock["VALLALIN:OBJECT_BLOCK"] != null)
            {
                InitializeObjectBlockSummaryFromJson(blockSummary, objectBlock["VALLALIN:OBJECT_BLOCK"]);
                blockState.Summary = blockSummary;
            }
            // Every varName below the block, at any depth, marks a variable: its Parent is the
            // property and Parent.Parent is the variable object. Variables keep document order.
            IEnumerable<JObject> variablesWithClasses = objectBlock.SelectTokens("$..varName").Where(x => x.Parent != null).Select(x => x.Parent.Parent).OfType<JObject>();
            foreach (var variable in variablesWithClasses)
            {
                blockState.Variables.Add(CreateVariableFromJson(variable));
            }
                
            stateInfo.ObjectBlocks.Add(blockState);
        }       

        /// <summary>
        /// Walks the array once. An entry holding VALLALIN:LIST_BLOCK_META fills the shared block
        /// summary; if several entries do, later values overwrite earlier ones field by field.
        /// Every other object becomes one ListBlockItem, and entries that are not objects are
        /// skipped. The block is added even when the array holds only the meta entry.
        /// </summary>
        private static void InitializeListBlockFromJson(StateInfo stateInfo, JArray listBlock)
        {
            var listBlockState = new ListBlockStateInfo();
            listBlockState.Summary = new ListBlockSummary();
            listBlockState.Items = new List<ListBlockItem>();
            
            foreach (var listBlockItemJson in listBlock.OfType<JObject>())
            {
                // Составляй ключевой заголовок списка, в одном из элементов
                if (listBlockItemJson["VALLALIN:LIST_BLOCK_META"] != null)
                {
                    var meta = (JObject)listBlockItemJson["VALLALIN:LIST_BLOCK_META"];
                    InitializeListBlockSummaryFromJson(listBlockState.Summary, meta);
                }
                else
                {
                    var blockElementSummary = new  ListBlockItemSummary();
                    // An item without the marker keeps a fresh summary with default index, string
                    // index and status.
                    if (listBlockItemJson["VALLALIN:LIST_BLOCK"] != null)
                    {
                        InitializeListBlockItemSummaryFromJson(blockElementSummary, listBlockItemJson["VALLALIN:LIST_BLOCK"]);
                        blockElementSummary.Index = listBlockItemJson["VALLALIN:LIST_BLOCK"]["index"]?.Value<int>() ?? 0;
                        blockElementSummary.StringIndex = listBlockItemJson["VALLALIN:LIST_BLOCK"]["stringIndex"]?.Value<string>();
                    }
                    var blockElementVariables = new List<VariableStateInfo>();
                    // Same varName search as for object blocks, limited to this item.
                    IEnumerable<JObject> variablesWithClasses = listBlockItemJson.SelectTokens("$..varName").Where(x => x.Parent != null).Select(x => x.Parent.Parent).OfType<JObject>();
                    foreach (var variable in variablesWithClasses)
                    {
                        blockElementVariables.Add(CreateVariableFromJson(variable));
                    }

                    listBlockState.Items.Add(new ListBlockItem() { Summary = blockElementSummary, Variables = blockElementVariables });
                }
            }
            
            stateInfo.ListBlocks.Add(listBlockState);
        }      
    }
}
