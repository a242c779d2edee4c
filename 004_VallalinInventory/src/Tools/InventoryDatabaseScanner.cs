/*
 * Reads every JSON file under an inventory folder, or every .bin file decrypted through an
 * encryptor, and sorts each by the type field inside its VALLALIN:META object. ScanInventoryAsync
 * sends each file through ProbeJsonAsync, keeps models and profiles, and takes the manifest if one
 * exists. Before pairing, the profile list must pass two checks that throw on duplicate profile
 * names, or on duplicate checking rules with matching names, within one model. The result holds
 * one item per profile, joined to its model by model name and carrying both file paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using Vallalin.Inventory.Database;
using Vallalin.Inventory.Exceptions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vallalin.Common.Cryptography;

namespace Vallalin.Inventory.Tools
{
    /// <summary>
    /// Scans an inventory folder, classifies each JSON (or encrypted) file by its VALLALIN:META
    /// type, and builds one inventory item per model and profile pair.
    /// </summary>
    public static class InventoryDatabaseScanner
    {
        /// <summary>
        /// Kind read from VALLALIN:META.type; Unknown also covers files with no type, an
        /// unrecognised type, or invalid JSON skipped under ignoreInvalidFiles.
        /// </summary>
        public enum JsonFileType
        {
            Model,
            Profile,
            Manifest,
            Unknown
        }

        /// <summary>
        /// A null or empty path falls back to the DOZ_INVENTORY_PATH environment variable; a
        /// non-null encryptor changes both the file pattern and how every file is read.
        /// </summary>
        public static async Task<InventoryDatabaseInfo> ScanInventoryAsync(string inventoryPathRaw, IEncryptor encryptor = null, bool ignoreInvalidFiles = true)
        {
            string inventoryPath = inventoryPathRaw;
            if (string.IsNullOrEmpty(inventoryPath)) inventoryPath = Environment.GetEnvironmentVariable("DOZ_INVENTORY_PATH");
            if (string.IsNullOrEmpty(inventoryPath)) throw new ArgumentException("inventory path missing, use -I param or DOZ_INVENTORY_PATH environment");

            // Subfolders are searched too; with an encryptor only *.bin files are read, otherwise
            // only *.json.
            string[] files = Directory.GetFiles(inventoryPath, encryptor != null ? "*.bin" : "*.json", SearchOption.AllDirectories);

            List<Tuple<JsonFileType, JObject, string>> probes = new List<Tuple<JsonFileType, JObject, string>>();
            InventoryManifest manifest = null;
            foreach (var file in files)
            {
                // Files are probed one at a time; Unknown results are dropped here and never reach
                // the checks below.
                Tuple<JsonFileType, JObject, string> probe = await ProbeJsonAsync(file, encryptor, ignoreInvalidFiles);
                if (probe.Item1 == JsonFileType.Model || probe.Item1 == JsonFileType.Profile)
                {
                    probes.Add(probe);
                } else if (probe.Item1 == JsonFileType.Manifest)
                {
                    // With several manifest files a later one overwrites an earlier one; with none
                    // the database gets a null manifest.
                    manifest = probe.Item2.ToObject<InventoryManifest>();
                }
            }

            //собираем все модели
            List<Tuple<JsonFileType, JObject, string>> models = probes.Where(p => p.Item1 == JsonFileType.Model).ToList();

            //собираем словарь всех моделей
            Dictionary<string, Tuple<JsonFileType, JObject, string>> modelMap = models.Where(x => x.Item2["name"] != null).ToDictionary(m => m.Item2["name"].Value<string>());

            //собираем все прошивки
            List<Tuple<JsonFileType, JObject, string>> profiles = probes.Where(p => p.Item1 == JsonFileType.Profile).ToList();

            //проверяем, что в скоупе каждой модели имена прошивок уникальны
            CheckForDuplicatedProfilesInScopeOfEachModel(profiles);
            
            // проверяем, что в скоупе каждой модели правила проверки в прошивках уникальны
            CheckForDuplicatedProfilesInScopeOfEachModelWithRespectToCheckingRules(profiles);
            
            //собираем словарь всех ключей "modelName:profileName" с указанием на прошивку
            Dictionary<string, Tuple<JsonFileType, JObject, string>> profileMap = profiles.Where(p => p.Item2["VALLALIN:META"] != null && ((JObject)p.Item2["VALLALIN:META"])["name"] != null)
                .ToDictionary(p => ((JObject)p.Item2["VALLALIN:META"])["modelName"].Value<string>() + ":" + ((JObject)p.Item2["VALLALIN:META"])["name"].Value<string>());

            //собираем инвентарную базу
            InventoryDatabaseInfo res = new InventoryDatabaseInfo(encryptor, manifest);
            // One item is made per profile key, so a model that no profile names yields no item.
            foreach (string modelAndProfileName in profileMap.Keys)
            {
                // The key was built as modelName + ":" + name, so for "X1:fw2" First gives X1 and
                // Last gives fw2.
                string[] parts = modelAndProfileName.Split(":");
                string modelName = parts.First();
                string profileName = parts.Last();

                // Indexing throws KeyNotFoundException when a profile names a model that has no
                // model file with that name.
                var modelRecord = modelMap[modelName];

                res.Items.Add(new InventoryDatabaseItem()
                {
                    ModelName = modelName,
                    ProfileName = profileName,
                    ModelJsonPath = modelRecord.Item3,
                    ProfileJsonPath = profileMap[modelAndProfileName].Item3
                });
            }

            return res;
        }

        /// <summary>
        /// Reads the file, decrypts its text when an encryptor is given, parses it and returns the
        /// kind with the parsed object and the path. Only JsonReaderException is caught; read or
        /// decryption errors propagate to the scan.
        /// </summary>
        private static async Task<Tuple<JsonFileType, JObject, string>> ProbeJsonAsync(string jsonPath, IEncryptor encryptor, bool ignoreInvalidFiles = true)
        {
            try
            {
                string jsonRaw = await File.ReadAllTextAsync(jsonPath);
                if (encryptor != null)
                {
                    jsonRaw = encryptor.Decrypt(jsonRaw);
                }

                JObject jo = JObject.Parse(jsonRaw);

                //ищем в спецполе VALLALIN:META свойство type, в котором содержится тип профиля
                string typeStr = null;
                // A missing VALLALIN:META or type leaves typeStr null, which falls through to
                // Unknown.
                if (jo.ContainsKey("VALLALIN:META"))
                {
                    // The cast assumes VALLALIN:META is a JSON object.
                    if (((JObject)jo["VALLALIN:META"]).ContainsKey("type"))
                    {
                        typeStr = ((JObject)jo["VALLALIN:META"])["type"].Value<string>();
                    }
                }

                // Lowercasing makes the match case-insensitive, so "Model" and "MODEL" both give
                // Model; a null type skips every case.
                switch (typeStr?.ToLower())
                {
                    case "profile":
                        return new Tuple<JsonFileType, JObject, string>(JsonFileType.Profile, jo, jsonPath);
                    case "model":
                        return new Tuple<JsonFileType, JObject, string>(JsonFileType.Model, jo, jsonPath);
                    case "inventory_manifest":
                        return new Tuple<JsonFileType, JObject, string>(JsonFileType.Manifest, jo, jsonPath);
                    default:
                        // Unknown still carries the parsed object, but the scan ignores it.
                        return new Tuple<JsonFileType, JObject, string>(JsonFileType.Unknown, jo, jsonPath);
                }
            }
            catch (JsonReaderException)
            {
                // With ignoreInvalidFiles false, one malformed file aborts the whole scan.
                if(!ignoreInvalidFiles)
                {
                    throw new InventoryParseException("Файл " + jsonPath + " имеет некорректную структуру");
                }

                // The object is null here; the scan never reads Item2 of Unknown probes, so the
                // null is not dereferenced.
                return new Tuple<JsonFileType, JObject, string>(JsonFileType.Unknown, null, jsonPath);
            }
        }

        /// <summary>
        /// Выбрасывает исключение если для какой-то модели определены две прошивки с одинаковыми именами
        /// </summary>
        /// <param name="profiles"></param>
        private static void CheckForDuplicatedProfilesInScopeOfEachModel(List<Tuple<JsonFileType, JObject, string>> profiles)
        {
            // Every profile must have VALLALIN:META with modelName and name, otherwise grouping
            // throws; this check runs before the profile map filters such files out.
            var modelProfilesGroups = profiles.GroupBy(x => ((JObject)x.Item2["VALLALIN:META"])["modelName"].Value<string>());
            // Grouping by modelName first means the same profile name under two different models
            // is allowed.
            foreach (var modelProfilesGroup in modelProfilesGroups)
            {
                var profileNamesGroups = modelProfilesGroup.GroupBy(x => ((JObject)x.Item2["VALLALIN:META"])["name"].Value<string>()).ToList();

                // Only the first duplicated name in a model is reported, listing the paths of all
                // files that carry it.
                var duplicatedNamesGroup = profileNamesGroups.FirstOrDefault(x => x.Count() > 1);

                if (duplicatedNamesGroup != null)
                {
                    List<string> duplicatedFiles = duplicatedNamesGroup.Select(g => g.Item3).ToList();
                    throw new ApplicationException(
                        $"Для модели {modelProfilesGroup.Key} добавлена прошивка {duplicatedNamesGroup.Key} в следующих файлах: {string.Join(",", duplicatedFiles)}");
                }
            }
        }

        /// <summary>
        /// выбрасывает исключение если для какой-то модели определены две прошивки с одинаковыми правилами проверки
        /// </summary>
        /// <param name="profiles"></param>
        private static void CheckForDuplicatedProfilesInScopeOfEachModelWithRespectToCheckingRules(List<Tuple<JsonFileType, JObject, string>> profiles)
        {
            var modelProfilesGroups = profiles.GroupBy(x => ((JObject)x.Item2["VALLALIN:META"])["modelName"].Value<string>());
            // JTokenEqualityComparer compares tokens by value, so two checkingRules objects with
            // the same content land in one group even when they come from different files.
            JTokenEqualityComparer comparer = new JTokenEqualityComparer();
            foreach (var modelProfilesGroup in modelProfilesGroups)
            {
                // Profiles lacking checkingRules all share a null key.
                var checkingRulesGroups = modelProfilesGroup.GroupBy(x => x.Item2["checkingRules"], comparer).ToList();

                var duplicatedRulesGroup = checkingRulesGroups.FirstOrDefault(x => x.Count() > 1);
                // Only the first group holding more than one profile is examined; a null key
                // there, from profiles without checkingRules, ends the check for that model
                // without an error.
                if (duplicatedRulesGroup?.Key != null)
                {
                    // Within a group of identical rules the exception needs two profiles that also
                    // share a name; identical rules under different names pass.
                    var groupWithProfileNamesWithTheSameChecks =
                        duplicatedRulesGroup.GroupBy(x => x.Item2["VALLALIN:META"]["name"].Value<string>())
                            .FirstOrDefault(x => x.Count() > 1);
                    if (groupWithProfileNamesWithTheSameChecks != null)
                    {
                        List<string> duplicatedFiles = groupWithProfileNamesWithTheSameChecks.Select(g => g.Item3).ToList();
                        // The message shows the shared rules as indented JSON and the paths of the
                        // files with the shared name.
                        throw new ApplicationException(
                            $"Для модели {modelProfilesGroup.Key} добавлены прошивки с одинаковыми правилами проверки '{duplicatedRulesGroup.Key.ToString(Newtonsoft.Json.Formatting.Indented)}' в следующих файлах: {string.Join(",", duplicatedFiles)}");
                    }
                }
            }
        }
    }
}
