/*
 * Turns device model and profile JSON into ModelInfo and ProfileInfo objects; the JSON comes from
 * files, optionally decrypted, or from strings. A profile is always parsed against a model that
 * has already been parsed. Parse walks the profile's JSON tree and hands each node, according to
 * its "type" string, to the parser for actions, object blocks, list blocks or remote management.
 * Block parsers walk their own blockElement subtree to find variables, and list blocks expand
 * those variables into inventory items. Host attributes are checked last, because they refer to
 * block and variable names that exist only after the walk.
 */
using Vallalin.Common.Cryptography;
using Vallalin.Common.Enums;
using Vallalin.Common.Profile;
using Vallalin.Dal.DB;
using Vallalin.Inventory.DeviceModels.VarTransformation;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Vallalin.Inventory.Parsing
{
    public static class ProfileParser
    {
        /// <summary>
        /// Logger shared by every method in the class, used for the debug trace in Parse and for
        /// the remote-management warnings.
        /// </summary>
        static ILog Log = LogManager.GetLogger(typeof(ProfileParser));

        /// <summary>
        /// File-based entry point: reads and optionally decrypts the file through ParseJson, builds
        /// the model from the parsed object, and keeps the exact text that was parsed (the
        /// decrypted text when an encryptor is given) in JsonRaw.
        /// </summary>
        public static async Task<ModelInfo> ParseModel(string modelPath, IEncryptor encryptor = null)
        {
            var modelJson = await ParseJson(modelPath, encryptor);
            var modelInfo = ParseModel(modelJson.Item1);
            modelInfo.JsonRaw = modelJson.Item2;
            return modelInfo;
        }

        /// <summary>
        /// Same as the file overload but starts from JSON text; the text itself becomes JsonRaw.
        /// </summary>
        public static ModelInfo ParseModelFromStringJson(string modelJsonStr)
        {
            var modelJson = ParseJsonString(modelJsonStr);
            var modelInfo = ParseModel(modelJson.Item1);
            modelInfo.JsonRaw = modelJson.Item2;
            return modelInfo;
        }

        /// <summary>
        /// Fills a ModelInfo from an already parsed object. The object must hold a "VALLALIN:META"
        /// object, because Meta is dereferenced unconditionally on the next statements.
        /// </summary>
        public static ModelInfo ParseModel(JObject modelJson)
        {
            var model = new ModelInfo
            {
                Json = modelJson,
                Meta = (JObject)modelJson["VALLALIN:META"]
            };


            // apiVersion is optional and stays unset when absent.
            if (model.Meta.ContainsKey("apiVersion"))
            {
                model.ApiVersion = ((JToken)model.Meta["apiVersion"]).Value<string>();
            }

            // name, description and hostType are read without a presence check, so every model is
            // expected to carry them.
            model.Name = ((JToken)model.Json["name"]).Value<string>();
            model.Description = ((JToken)model.Json["description"]).Value<string>();
            model.HostType = ((JToken)model.Json["hostType"]).Value<string>();
            // Only non-software hosts have physical data: formFactor is checked explicitly and
            // raises a ParseException, while the image URLs are read without a check.
            if (model.HostType != HostTypeNames.Software)
            {
                if (!model.Json.ContainsKey("formFactor"))
                    throw new ParseException("model json must contain formFactor attribute");
                model.FormFactor = ((JToken)model.Json["formFactor"]).Value<string>();
                model.FrontImagePath = ((JToken)model.Json["frontImageUrl"]).Value<string>();
                model.BackImagePath = ((JToken)model.Json["backImageUrl"]).Value<string>();
            }

            // Absent flags default to true, e.g. a model with no "requireLicense" key still
            // requires a license; chassisType is parsed case-insensitively into the enum, so
            // "rack" and "Rack" both match, and it stays null when the key is missing.
            model.RequireLicense = ((JToken)model.Json["requireLicense"])?.Value<bool>() ?? true;
            model.ChassisType = model.Json["chassisType"] == null ? default(ChassisType?) : Enum.Parse<ChassisType>(((JToken)model.Json["chassisType"]).Value<string>(), true);
            model.ShowMonitoringCard = ((JToken)model.Json["showMonitoringCard"])?.Value<bool>() ?? true;

            // Each attributes entry is copied as three strings (name, value, type); an absent
            // array leaves Attributes as it was created.
            if (model.Json.ContainsKey("attributes"))
            {
                var attribs = (JArray)model.Json["attributes"];
                foreach (JToken node in attribs)
                {
                    model.Attributes.Add(new ModelAttributeInfo
                    {
                        Name = ((JToken)node["name"]).Value<string>(),
                        Value = ((JToken)node["value"]).Value<string>(),
                        Type = ((JToken)node["type"]).Value<string>()
                    });

                }
            }

            if (model.Json.ContainsKey("eventsSource"))
            {
                model.EventsSource = ((JToken)model.Json["eventsSource"]).Value<string>();
            }


            // Data, CompatibleJbods and Power are always assigned new objects, so callers get
            // non-null values even when the matching sections are missing from the JSON.
            model.Data = new ModelDataInfo();

            if (model.Json.ContainsKey("data"))
            {
                var data = (JObject)model.Json["data"];
                if (data.ContainsKey("dataSource"))
                {
                    // dataSource and the netapp api are enum names matched ignoring case; an
                    // unknown name makes Enum.Parse throw.
                    model.Data.DataSource = Enum.Parse<DataSource>(((JToken)data["dataSource"]).Value<string>(), true);
                }

                if (data.ContainsKey("netapp"))
                {
                    model.Data.NetAppInfo = new NetAppInfo();
                    var netApp = (JObject)data["netapp"];
                    if (netApp.ContainsKey("api"))
                    {
                        model.Data.NetAppInfo.Api = Enum.Parse<NetAppApi>(((JToken)netApp["api"]).Value<string>(), true);
                    }
                }
            }

            // A HashSet is used, so a JBOD name listed twice in compatibleJbods is kept once.
            model.CompatibleJbods = new HashSet<string>();
            if (model.Json.ContainsKey("jbods"))
            {
                var jbods = (JObject)model.Json["jbods"];
                if (jbods.ContainsKey("compatibleJbods"))
                {
                    var list = (JArray)jbods["compatibleJbods"];
                    foreach (JToken node in list)
                    {
                        model.CompatibleJbods.Add(((JToken)node).Value<string>());
                    }
                }
            }

            model.Power = new PowerInfo();
            if (model.Json.ContainsKey("power"))
            {
                var power = (JObject)model.Json["power"];

                if (power.ContainsKey("maxPowerInWatts"))
                {
                    model.Power.MaxPowerInWatts = ((JToken)power["maxPowerInWatts"]).Value<long>();
                }

            }

            // The model carries its own checking rules, separate from the ones Parse reads from
            // the profile.
            model.CheckingRules = ParseCheckingRules(model.Json);

            return model;

        }

        /// <summary>
        /// String counterpart of the file-based Parse: the model is parsed first, then the profile
        /// text, and the profile text is stored as JsonRaw.
        /// </summary>
        public static ProfileInfo ParseStringJsons(string modelJsonStr, string profileJsonStr)
        {
            var model = ProfileParser.ParseModelFromStringJson(modelJsonStr);
            var profileJson = ParseJsonString(profileJsonStr);
            var profile = Parse(model, profileJson.Item1);
            profile.JsonRaw = profileJson.Item2;
            return profile;
        }

        /// <summary>
        /// Reads the model and then the profile from disk with the same optional encryptor, so both
        /// files must use the same encryption or none.
        /// </summary>
        public static async Task<ProfileInfo> Parse(string modelPath, string profilePath, IEncryptor encryptor = null)
        {
            Log.DebugFormat("Parse model {0} profile {1}", modelPath, profilePath);
            ModelInfo model = null;
            try
            {
                // Only JsonReaderException is rewrapped, with the model path and the original
                // message added and the original kept as inner exception; a missing file or a
                // ParseException passes through unchanged.
                model = await ParseModel(modelPath, encryptor);
            }
            catch (JsonReaderException e)
            {
                throw new JsonReaderException("Ошибка чтения модели: " + modelPath + ". " + e.Message, e);
            }

            Tuple<JObject, string> profileJson;
            try
            {
                profileJson = await ParseJson(profilePath, encryptor);
            }
            catch (JsonReaderException e)
            {
                throw new JsonReaderException("Ошибка чтения профиля: " + profilePath + ". " + e.Message, e);
            }

            // The profile is built from the parsed object, and the raw profile text is attached
            // afterwards.
            ProfileInfo profileInfo = Parse(model, profileJson.Item1);
            profileInfo.JsonRaw = profileJson.Item2;
            return profileInfo;
        }

        /// <summary>
        /// Builds a ProfileInfo bound to the given model. The profile, like the model, must have a
        /// "VALLALIN:META" object, and that object must contain "name".
        /// </summary>
        public static ProfileInfo Parse(ModelInfo model, JObject profileJson)
        {

            var profile = new ProfileInfo
            {
                Json = profileJson,
                Model = model,
                Meta = (JObject)profileJson["VALLALIN:META"]
            };

            if (profile.Meta.ContainsKey("view"))
            {
                profile.View = (JObject)profile.Meta["view"];
            }
            profile.Name = ((JToken)profile.Meta["name"]).Value<string>();
            // Checking rules, host attributes and notification rules are read from top-level keys
            // before the tree walk; bmcAccountProtocol defaults to "ipmi" when absent.
            profile.CheckingRules = ParseCheckingRules(profileJson);
            profile.HostAttributes = ParseCollection<HostAttributeInfo>(profileJson, "hostAttributes").ToList();
            profile.NotificationRules = ParseCollection<NotificationRule>(profileJson, "notificationRules").ToList();
            profile.BmcAccountProtocol = ((JToken)profile.Json["bmcAccountProtocol"])?.Value<string>() ?? "ipmi";

            // The tree walk collects actions and blocks in document order. The callback returns
            // false for each node it handled and true for every other node, including variable
            // nodes, which the profile does not collect at this level.
            JsonVisitor.VisitObjects(profile.Json, delegate (JObject node)
            {
                var nodeType = GetNodeType(node);
                switch (nodeType)
                {
                    case VallalinNodeType.Action:
                        var action = ParseAction(node, profile);
                        profile.Actions.Add(action);
                        return false;
                    case VallalinNodeType.ObjectBlock:
                        var objectBlock = ParseObjectBlock(node, profile);
                        profile.ObjectBlocks.Add(objectBlock);
                        return false;
                    case VallalinNodeType.ListBlock:
                        var listBlock = ParseListBlock(node, profile);
                        profile.ListBlocks.Add(listBlock);
                        return false;
                    case VallalinNodeType.RemoteManagement:
                        // Only one remote-management section is kept; a later one replaces an
                        // earlier one, and RemoteManagement can be null when ParseRemoteManagement
                        // rejects the section.
                        profile.RemoteManagement = ParseRemoteManagement(node, profile);
                        return false;
                    default:
                        return true;
                }
            });

            // Must run after the walk, since validation looks up blocks that the walk has just
            // added to the profile.
            ValidateHostAttributes(profile);

            return profile;
        }

        /// <summary>
        /// Classifies a JSON object by its "type" property. A missing or non-string type gives
        /// NonVallalin, and the match ignores case because the value is upper-cased first, e.g.
        /// "vallalin:list_block" gives ListBlock.
        /// </summary>
        public static VallalinNodeType GetNodeType(JObject node)
        {

            if (!node.ContainsKey("type"))
                return VallalinNodeType.NonVallalin;
            JToken nodeTypeToken = node["type"];


            if (nodeTypeToken.Type != JTokenType.String)
                return VallalinNodeType.NonVallalin;

            var nodeType = ((JToken)nodeTypeToken).Value<string>().ToUpper();

            if (nodeType == "VALLALIN:VARIABLE")
                return VallalinNodeType.Variable;

            if (nodeType == "VALLALIN:LIST_BLOCK")
                return VallalinNodeType.ListBlock;

            if (nodeType == "VALLALIN:OBJECT_BLOCK")
                return VallalinNodeType.ObjectBlock;

            if (nodeType == "VALLALIN:ACTION")
                return VallalinNodeType.Action;
            if (nodeType == "VALLALIN:MANAGEMENT")
                return VallalinNodeType.RemoteManagement;

            return VallalinNodeType.NonVallalin;
        }

        /// <summary>
        /// Builds a VariableInfo. varName and varType are read without a presence check, while
        /// varDescription, varUnits and view are optional. Any failure, including an unknown scope,
        /// is rethrown as a ParseException that embeds the node's JSON text.
        /// </summary>
        public static VariableInfo ParseVar(JObject node)
        {
            try
            {
                var variable = new VariableInfo
                {
                    Name = ((JToken)node["varName"]).Value<string>(),
                    Type = ((JToken)node["varType"]).Value<string>(),
                    Description = ((JToken)node["varDescription"])?.Value<string>()
                };

                variable.Json = node;
                variable.Scope = ParseVarScope(node);
                // The variable's default source; list blocks later combine per-index overrides
                // with it.
                variable.Source = ParseSource(node);

                if (node.ContainsKey("varUnits"))
                    variable.Units = ((JToken)node["varUnits"]).Value<string>();

                if (node.ContainsKey("view"))
                    variable.View = (JObject)node["view"];

                return variable;
            }
            catch (Exception e)
            {
                throw new ParseException("error parsing var " + node, e);
            }
        }

        /// <summary>
        /// Every action field is optional and is left at its default when its key is missing. The
        /// transformers are parsed from the whole node, but only when the node has a
        /// sourceTransform key.
        /// </summary>
        public static ActionInfo ParseAction(JObject node, ProfileInfo profile)
        {
            var action = new ActionInfo
            {
                Json = node,
                Profile = profile
            };
            if (node.ContainsKey("actionName"))
                action.Name = ((JToken)node["actionName"]).Value<string>();
            if (node.ContainsKey("actionDescription"))
                action.Description = ((JToken)node["actionDescription"]).Value<string>();
            if (node.ContainsKey("actionType"))
                action.Type = ((JToken)node["actionType"]).Value<string>();
            if (node.ContainsKey("source"))
                action.Source = ((JToken)node["source"]).Value<string>();
            if (node.ContainsKey("sourceTransform"))
                action.SourceTransformers = VariableTransformations.ParseSource(node);
            if (node.ContainsKey("doNotMonitorIntervalMins"))
                action.DoNotMonitorIntervalMins = ((JToken)node["doNotMonitorIntervalMins"]).Value<int>();
            return action;

        }

        /// <summary>
        /// Reads the optional web, ssh and kvm sections. If any section that is present has a
        /// missing or bad value, a warning is logged and null is returned for the whole result,
        /// which drops sections that were already parsed.
        /// </summary>
        private static RemoteManagementInfo ParseRemoteManagement(JObject node, ProfileInfo profile)
        {
            var remoteManagement = new RemoteManagementInfo();

            var webToken = node["web"];
            if (webToken != null)
            {
                // Values are read as strings, so both a JSON number and a numeric string are
                // accepted for the port, e.g. 443 or "443". The protocol name is matched against
                // the enum ignoring case.
                var protocolValue = webToken.Value<string>("protocol");
                if (protocolValue == null)
                {
                    Log.Warn($"Unable to parse remote management for profile with id '{profile.ProfileId}' from json. Protocol for web not set.");
                    return null;
                }
                if (!Enum.TryParse(protocolValue, true, out WebRemoteManagementInfo.WebProtocol protocol))
                {
                    Log.Warn($"Unable to parse remote management for profile with id '{profile.ProfileId}' from json. Protocol for web has invalid value '{protocolValue}'.");
                    return null;
                }

                var portValue = webToken.Value<string>("port");
                if (portValue == null)
                {
                    Log.Warn($"Unable to parse remote management for profile with id '{profile.ProfileId}' from json. Port for web not set.");
                    return null;
                }
                // A port must parse as an int greater than zero, so "0", "-22" and "abc" are all
                // rejected; there is no upper bound check.
                if (!int.TryParse(portValue, out var port) || port <= 0)
                {
                    Log.Warn($"Unable to parse remote management for profile with id '{profile.ProfileId}' from json. Port for web has invalid value '{portValue}'.");
                    return null;
                }

                remoteManagement.Web = new WebRemoteManagementInfo
                {
                    Port = port,
                    Protocol = protocol
                };
            }

            var sshToken = node["ssh"];
            if (sshToken != null)
            {
                var portValue = sshToken.Value<string>("port");
                if (portValue == null)
                {
                    Log.Warn($"Unable to parse remote management for profile with id '{profile.ProfileId}' from json. Port for ssh not set.");
                    return null;
                }
                if (!int.TryParse(portValue, out var port) || port <= 0)
                {
                    Log.Warn($"Unable to parse remote management for profile with id '{profile.ProfileId}' from json. Port for ssh has invalid value '{portValue}'.");
                    return null;
                }

                remoteManagement.Ssh = new SshRemoteManagementInfo
                {
                    Port = port
                };
            }

            var kvmToken = node["kvm"];
            if (kvmToken != null)
            {
                // The enabled value is read as text and must parse with bool.TryParse, so "true"
                // or "False" works and "yes" fails.
                var enableValue = kvmToken.Value<string>("enabled");
                if (enableValue == null)
                {
                    Log.Warn($"Unable to parse remote management for profile with id '{profile.ProfileId}' from json. Enabled for kvm is not set.");
                    return null;
                }
                if (!bool.TryParse(enableValue, out var enable))
                {
                    Log.Warn($"Unable to parse remote management for profile with id '{profile.ProfileId}' from json. Enabled for kvm has invalid value '{enableValue}'.");
                    return null;
                }

                remoteManagement.Kvm = new KvmRemoteManagementInfo
                {
                    Enabled = enable
                };
            }

            return remoteManagement;
        }

        /// <summary>
        /// A missing scope means INVENTORY. Matching ignores case, so "Sensors" gives SENSORS, and
        /// any other word throws ParseException.
        /// </summary>
        private static VariableScope ParseVarScope(JObject node)
        {
            if (!node.ContainsKey("scope"))
                return VariableScope.INVENTORY;

            var scopeStr = ((JToken)node["scope"]).Value<string>().ToLower();

            switch (scopeStr)
            {
                case "sensors":
                    return VariableScope.SENSORS;
                case "inventory":
                    return VariableScope.INVENTORY;
                case "virtual":
                    return VariableScope.VIRTUAL;
            }

            throw new ParseException("unknown scope: " + scopeStr);

        }

        /// <summary>
        /// An object block holds a flat list of variables. A variable named slot (in any case) is
        /// fatal here, and so is any block nested inside the block.
        /// </summary>
        private static ObjectBlockInfo ParseObjectBlock(JObject node, ProfileInfo profile)
        {
            var objectBlock = new ObjectBlockInfo
            {
                Json = node,
                Profile = profile
            };
            ParseBlockBase(node, objectBlock);

            JsonVisitor.VisitObjects((JObject)node["blockElement"], delegate (JObject nodeItem)
            {
                var nodeType = GetNodeType(nodeItem);
                switch (nodeType)
                {
                    case VallalinNodeType.Variable:
                        var variable = ParseVar(nodeItem);
                        variable.Block = objectBlock;
                        // An object block has no per-index items, so a slot variable, which list
                        // blocks treat specially, is an error here rather than being skipped.
                        if (variable.Name.ToLower() == "slot")
                            throw new ParseException($"FATAL: var 'slot' id {variable.Id} outside list block");
                        // Only object-block variables are registered as well-known; the list-block
                        // parser never calls this.
                        ApplyVarSpecials(variable, profile);
                        objectBlock.Vars.Add(variable);
                        return false;
                    case VallalinNodeType.ObjectBlock:
                        // The inner node is parsed only so its name can appear in the exception
                        // message; the walk then stops with the throw.
                        var innerObjectBlock = ParseObjectBlock(nodeItem, profile);
                        throw new ParseException("FATAL: block " + innerObjectBlock.Name + " within block " + objectBlock.Name);
                    case VallalinNodeType.ListBlock:
                        var innerListBlock = ParseObjectBlock(nodeItem, profile);
                        throw new ParseException("FATAL: block " + innerListBlock.Name + " within block " + objectBlock.Name);
                    default:
                        return true;
                }
            });

            return objectBlock;
        }

        /// <summary>
        /// Registers a variable under its wellKnown key; a second variable with the same key
        /// replaces the first in the map.
        /// </summary>
        private static void ApplyVarSpecials(VariableInfo v, ProfileInfo profile)
        {
            if (v.Json.ContainsKey("wellKnown"))
            {
                var wellKnown = ((JToken)v.Json["wellKnown"]).Value<string>();
                profile.WellKnownVariables[wellKnown] = v;
            }
        }

        /// <summary>
        /// Parses a list block and expands its variables into one item set per index and one per
        /// string key. Variables named slot are skipped silently, and indexSource is parsed as a
        /// variable but kept out of Vars.
        /// </summary>
        static ListBlockInfo ParseListBlock(JObject node, ProfileInfo profile)
        {
            var listBlock = new ListBlockInfo
            {
                Json = node,
                Profile = profile
            };
            ParseBlockBase(node, listBlock);


            // startIndex and count are optional; when missing they keep the values the new
            // ListBlockInfo starts with, and those values bound the index range built below.
            if (node.ContainsKey("startIndex"))
            {
                listBlock.StartIndex = ((JToken)node["startIndex"]).Value<int>();
            }

            if (node.ContainsKey("count"))
            {
                listBlock.Count = ((JToken)node["count"]).Value<int>();
            }

            if (node.ContainsKey("indexSource"))
            {
                var indexSource = ParseVar((JObject)node["indexSource"]);
                listBlock.IndexSource = indexSource;
            }

            JsonVisitor.VisitObjects((JObject)node["blockElement"], delegate (JObject nodeItem)
            {
                var nodeType = GetNodeType(nodeItem);
                switch (nodeType)
                {
                    case VallalinNodeType.Variable:
                        var variable = ParseVar(nodeItem);
                        variable.Block = listBlock;
                        if (variable.Name.ToLower() == "slot")
                            return false;
                        listBlock.Vars.Add(variable);
                        return false;
                    case VallalinNodeType.ObjectBlock:
                        var innerObjectBlock = ParseObjectBlock(nodeItem, profile);
                        throw new ParseException("FATAL: block " + innerObjectBlock.Name + " within block " + listBlock.Name);
                    case VallalinNodeType.ListBlock:
                        var innerListBlock = ParseObjectBlock(nodeItem, profile);
                        throw new ParseException("FATAL: block " + innerListBlock.Name + " within block " + listBlock.Name);
                    default:
                        return true;
                }
            });

            // Override entries from inventoryItems are indexed by their numeric "index" and/or
            // "stringIndex". One entry can carry both keys and land in both maps, and a repeated
            // key keeps the later entry.
            Dictionary<int, JObject> inventoryItemsById = new Dictionary<int, JObject>();
            Dictionary<string, JObject> inventoryItemsStrById = new Dictionary<string, JObject>();
            if (node.ContainsKey("inventoryItems"))
            {
                foreach (JToken inventoryItem in ((JArray)node["inventoryItems"]).Children())
                {
                    var nodeInventoryItem = (JObject)inventoryItem;
                    if (nodeInventoryItem.ContainsKey("index"))
                    {
                        inventoryItemsById[((JToken)nodeInventoryItem["index"]).Value<int>()] = nodeInventoryItem;
                    }
                    if (nodeInventoryItem.ContainsKey("stringIndex"))
                    {
                        inventoryItemsStrById[((JToken)nodeInventoryItem["stringIndex"]).Value<string>()] = nodeInventoryItem;
                    }
                }
            }
            // Enumerable.Range throws on a negative count. Example: startIndex 1, count 3 with
            // variables temp and fan gives indices 1, 2 and 3, each mapping "temp" and "fan" to an
            // item. If the entry with index 2 has a "temp" object, only item 2/temp gets that
            // source, combined with the variable's own source through CloneWithDonor. Override
            // entries whose index lies outside the range are ignored.
            foreach (var i in Enumerable.Range(listBlock.StartIndex, listBlock.Count))
            {
                var items = new Dictionary<string, InventoryItemInfo>();
                foreach (VariableInfo v in listBlock.Vars)
                {
                    var item = new InventoryItemInfo
                    {
                        Index = i,
                        Var = v,
                        Source = v.Source
                    };
                    if (inventoryItemsById.ContainsKey(i) && inventoryItemsById[i].ContainsKey(v.Name))
                    {
                        item.Source = ParseSource((JObject)inventoryItemsById[i][v.Name]).CloneWithDonor(v.Source);
                    }
                    // Items are keyed by variable name, so two variables with the same name leave
                    // only the later one's item.
                    items[v.Name] = item;
                }
                listBlock.InventoryItems[i] = items;
            }

            // String-keyed items are produced for every stringIndex entry, with no range limit; a
            // variable gets an override source only when the entry has a property with its name.
            foreach (KeyValuePair<string, JObject> inventoryItem in inventoryItemsStrById)
            {
                var items = new Dictionary<string, InventoryItemInfo>();
                foreach (VariableInfo v in listBlock.Vars)
                {

                    var item = new InventoryItemInfo
                    {
                        StringIndex = inventoryItem.Key,
                        Var = v,
                        Source = v.Source
                    };
                    if (inventoryItemsStrById[inventoryItem.Key].ContainsKey(v.Name))
                    {
                        item.Source = ParseSource((JObject)inventoryItemsStrById[inventoryItem.Key][v.Name]).CloneWithDonor(v.Source);
                    }
                    items[v.Name] = item;
                }

                listBlock.InventoryItemsStr[inventoryItem.Key] = items;
            }



            return listBlock;
        }

        /// <summary>
        /// Copies the name, parent name, description, status and view shared by both block kinds;
        /// each one is optional. ApiInfo is assumed to already exist on the block.
        /// </summary>
        private static void ParseBlockBase(JObject node, VariableBlockBase b)
        {


            if (node.ContainsKey("blockName"))
                b.Name = ((JToken)node["blockName"]).Value<string>();
            if (node.ContainsKey("parentBlockName"))
                b.ApiInfo.ParentBlockName = ((JToken)node["parentBlockName"]).Value<string>();
            if (node.ContainsKey("blockDescription"))
                b.Description = ((JToken)node["blockDescription"]).Value<string>();
            if (node.ContainsKey("blockStatus"))
                b.BlockStatus = ((JToken)node["blockStatus"]).Value<string>();
            if (node.ContainsKey("view"))
            {
                b.View = (JObject)node["view"];
            }
        }

        /// <summary>
        /// A missing source becomes an empty string, while a missing statusSource becomes null. The
        /// stub fields start as copies of the same two values, and the source and status
        /// transformers are both read from this node.
        /// </summary>
        private static VariableSource ParseSource(JObject node)
        {
            return new VariableSource
            {
                Source = node.ContainsKey("source") ? ((JToken)node["source"]).Value<string>() : "",
                StatusSource = node.ContainsKey("statusSource") ? ((JToken)node["statusSource"]).Value<string>() : null,
                StubSource = node.ContainsKey("source") ? ((JToken)node["source"]).Value<string>() : "",
                StubStatusSource = node.ContainsKey("statusSource") ? ((JToken)node["statusSource"]).Value<string>() : null,
                SourceTransformers = VariableTransformations.ParseSource(node),
                StatusTransformers = VariableTransformations.ParseSource(node, TransformMode.STATUS)
            };
        }

        /// <summary>
        /// Converts the token back to JSON text and deserializes it into T; a missing key gives an
        /// empty list.
        /// </summary>
        private static IEnumerable<T> ParseCollection<T>(JObject json, string key)
        {
            return json.ContainsKey(key) ?
                JsonConvert.DeserializeObject<IEnumerable<T>>(json[key].ToString()) :
                new List<T>();
        }

        /// <summary>
        /// Accepts two forms. A bare array such as [r1, r2] means all rules must hold, so it is
        /// combined with And. An object is deserialized as a full CheckingRules with its own
        /// condition type. A missing key, or an object that deserializes to null, gives an empty
        /// And rule set.
        /// </summary>
        private static CheckingRules ParseCheckingRules(JObject json)
        {
            CheckingRules result = null;
            if (json.ContainsKey("checkingRules"))
            {
                if (json["checkingRules"] is JArray)
                {
                    result = new CheckingRules
                    {
                        ConditionType = ConditionType.And,
                        Rules = ParseCollection<CheckingRule>(json, "checkingRules").ToList()
                    };
                }
                else
                {
                    result = JsonConvert.DeserializeObject<CheckingRules>(json["checkingRules"].ToString());
                }
            }
            return result ?? new CheckingRules
            {
                ConditionType = ConditionType.And,
                Rules = new List<CheckingRule>()
            };
        }

        /// <summary>
        /// Checks that each host attribute's SourceVar names an existing block and variable in the
        /// form "Block/var", e.g. "Cpu/temp". An empty SourceVar is allowed only on attributes that
        /// are not required, and "a/b/c" or "temp" fail the two-part check.
        /// </summary>
        private static void ValidateHostAttributes(ProfileInfo profile)
        {
            foreach (HostAttributeInfo attribute in profile.HostAttributes)
            {
                if (string.IsNullOrEmpty(attribute.SourceVar))
                {
                    if (attribute.Required)
                    {
                        throw new ParseException($"SourceVar is missing for required attribute '{attribute.Name}'");
                    }
                    continue;
                }
                var sourceVars = attribute.SourceVar.Split("/");
                if (sourceVars.Length != 2)
                {
                    throw new ParseException($"invalid definition of {nameof(attribute.SourceVar)} for '{attribute.Name}' attribute");
                }
                // The block map is rebuilt for every attribute. ToDictionary throws if two blocks
                // share a name, and both lookups are case-sensitive. A slot variable in a list
                // block is never in Vars, so it cannot be referenced here.
                var blocks = profile.AllBlocks.ToDictionary(x => x.Name);
                if (!blocks.TryGetValue(sourceVars[0], out var targetBlock))
                {
                    throw new ParseException($"block {sourceVars[0]} is not found for '{attribute.Name}' attribute");
                }
                var targetVars = targetBlock.Vars.ToDictionary(x => x.Name);
                if (!targetVars.TryGetValue(sourceVars[1], out var targetVar))
                {
                    throw new ParseException($"variable {sourceVars[1]} is not found for '{attribute.Name}' attribute");
                }
            }
        }

        /// <summary>
        /// A missing file raises ArgumentException with the path. The text is decrypted before
        /// parsing, so the returned raw string is the plain JSON, not the file content.
        /// </summary>
        private static async Task<Tuple<JObject, string>> ParseJson(string path, IEncryptor encryptor = null)
        {
            if (!File.Exists(path))
                throw new ArgumentException("json file not found " + path);
            var fileString = await File.ReadAllTextAsync(path);

            if (encryptor != null)
            {
                fileString = encryptor.Decrypt(fileString);
            }

            return ParseJsonString(fileString);
        }

        /// <summary>
        /// Returns the parsed object together with the exact input text. Duplicate property names
        /// are set to raise an error, so a repeated key fails the parse instead of the last value
        /// replacing the earlier one.
        /// </summary>
        private static Tuple<JObject, string> ParseJsonString(string json)
        {
            return new Tuple<JObject, string>(JObject.Parse(json, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error }), json);
        }
    }
}
