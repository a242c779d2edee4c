/*
 * Handles per-host additional attributes, which are name/value pairs stored per host. It offers
 * direct CRUD and a two-step CSV bulk import. Create and Update first run Validate, which rejects
 * names already used on the host or already taken by a main parameter described in profile.json. A
 * bulk upload is saved under a GUID-named folder in DirName and dry-run by
 * ParseUploadedFileAndValidateAndSaveData with saving off; the folder name is returned as a token.
 * Import(token) then reruns the same parse with saving on and deletes the folder.
 * GetLogFile(token) serves the log the run wrote, and only until Import removes the folder.
 */
using AutoMapper;
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.Configuration.Attributes;
using CsvHelper.TypeConversion;
using Vallalin.Common.ApiModels;
using Vallalin.Common.ApiModels.Host.AdditionalAttribute;
using Vallalin.Common.Exceptions;
using Vallalin.Common.Extensions;
using Vallalin.Common.HostAdditionalAttribute;
using Vallalin.Common.IO;
using Vallalin.Common.Threading;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Repositories.HostAdditionalAttribute;
using Vallalin.SharedLogic.Extensions;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace Vallalin.SharedLogic.Services
{
    public class HostAdditionalAttributeService
    {
        public const string DirName = "hostAdditionalAttribute";
        private const string LOG_FILE_NAME = "log.txt";
        private readonly HostAdditionalAttributeRepository _hostAdditionalAttributeRepository;
        private readonly HostConfigurationService _hostConfigurationService;
        private readonly VariableService _variableService;
        private readonly HostService _hostService;
        private readonly ILog _log = LogManager.GetLogger(typeof(HostAdditionalAttributeService));

        /// <summary>
        /// Runs once per process, so the upload root exists before any upload creates its
        /// subfolders. The path is relative to the current working directory.
        /// </summary>
        static HostAdditionalAttributeService()
        {
            DirectoryEx.CreateIfNotExists(DirName);
        }

        public HostAdditionalAttributeService(HostAdditionalAttributeRepository hostAdditionalAttributeRepository, 
            HostConfigurationService hostConfigurationService, VariableService variableService, HostService hostService)
        {
            _hostAdditionalAttributeRepository = hostAdditionalAttributeRepository;
            _hostConfigurationService = hostConfigurationService;
            _variableService = variableService;
            _hostService = hostService;
        }

        public async Task<IEnumerable<HostAdditionalAttributeModel>> Get(int hostId)
        {
            var entities = await _hostAdditionalAttributeRepository.Get(hostId).ConfigureAwait(false);
            return entities.Select(x => x.ToModel()).ToList();
        }

        public async Task<HostAdditionalAttributeModel> Create(HostAdditionalAttributeModel model)
        {
            await Validate(model).ConfigureAwait(false);

            // Validate runs first, so a name clash throws before anything is written.
            var created = await _hostAdditionalAttributeRepository.Create(model.ToEntity()).ConfigureAwait(false);
            return created.ToModel();
        }

        public async Task<HostAdditionalAttributeModel> Update(HostAdditionalAttributeModel model)
        {
            await Validate(model).ConfigureAwait(false);

            var updated = await _hostAdditionalAttributeRepository.Update(model.ToEntity()).ConfigureAwait(false);
            // A null result from the repository means no row had this Id, and that is reported as
            // not found.
            if (updated != null)
            {
                return updated.ToModel();
            }

            throw new VallalinNotFoundException($"Host additional attribute with id {model.Id} not found");
        }

        public async Task<HostAdditionalAttributeModel> Delete(long id)
        {
            var deleted = await _hostAdditionalAttributeRepository.Delete(id).ConfigureAwait(false);
            if (deleted != null)
            {
                return deleted.ToModel();
            }

            throw new VallalinNotFoundException($"Host additional attribute with id {id} not found");
        }

        public VallalinFile GetTemplateFile()
        {
            using (var memoryStream = new MemoryStream())
            {
                // The UTF8Encoding(true) writer puts a byte-order mark at the start. The inner
                // using blocks dispose the CSV writer and stream writer before ToArray, so all
                // buffered text is flushed into the stream. ToArray still works on a disposed
                // MemoryStream.
                using (var writer = new StreamWriter(memoryStream, new UTF8Encoding(true)))
                using (var csvWriter = new CsvWriter(writer, new CsvConfiguration(CultureInfo.InvariantCulture) { Delimiter = ";" }, false))
                {
                    // Only the header row from AdditionalAttributeTemplate is written, so the
                    // template is an empty ";"-separated sheet for users to fill in.
                    csvWriter.WriteHeader<AdditionalAttributeTemplate>();
                    csvWriter.NextRecord();
                }

                return new VallalinFile("host_additional_attributes.csv", memoryStream.ToArray(), "text/csv");
            }
        }

        public async Task<FileUploadAndValidateResult> UploadAndValidate(Stream inputFileStream, string inputFileName)
        {
            var result = new FileUploadAndValidateResult();
            // The GUID folder name is the token handed back to the caller. Import and GetLogFile
            // later find this upload by it.
            var tempDirName = Guid.NewGuid().ToString();
            var path = Path.Combine(DirName, tempDirName);
            DirectoryEx.CreateIfNotExists(path);
            // Path.GetFileName drops any directory parts of the client-supplied name, and a null
            // name becomes empty. The extension is kept, because
            // TryExtractDataAndValidateStructure rejects anything not ending in ".csv".
            var filePath = Path.Combine(path, Path.GetFileName(inputFileName ?? string.Empty));
            try
            {
                // This check runs even after GetFileName as a second guard: the saved file must
                // resolve to a path strictly under the new GUID folder.
                if (!IsInsideDirectory(path, filePath))
                {
                    throw new VallalinBadRequestException("Invalid file name " + inputFileName);
                }

                using (var targetFileStream = File.Create(filePath))
                {
                    await inputFileStream.CopyToAsync(targetFileStream).ConfigureAwait(false);
                }

                // This is a dry run with saving off. A true result means the CSV structure was
                // valid, even if Status reports data errors, so a token is issued and the log file
                // can be fetched. On a false result no token is set and result.Error holds the
                // reason.
                if (await ParseUploadedFileAndValidateAndSaveData(filePath, result, false).ConfigureAwait(false))
                {
                    result.Token = tempDirName;
                }
            }
            catch (Exception e)
            {
                _log.Error(e);
                result.Error = "Ошибка в процессе загрузки/валидации файла";
                DirectoryEx.DeleteIfExists(path, true);
            }

            return result;
        }

        public async Task Import(string token)
        {
            var directory = Path.Combine(DirName, token);
            // An empty token resolves to DirName itself. IsInsideDirectory treats the base as not
            // inside, so it falls through to not found, and so do tokens such as "..".
            if (IsInsideDirectory(DirName, directory) && Directory.Exists(directory))
            {
                var files = Directory.GetFiles(directory, "*.csv", SearchOption.TopDirectoryOnly);
                // The folder must hold exactly one CSV. An upload that never got a token can still
                // be imported this way if its folder remains.
                if (files.Length == 1 && File.Exists(files[0]))
                {
                    try
                    {
                        // The same parse runs again, now with saving on. Its status result is
                        // thrown away here.
                        await ParseUploadedFileAndValidateAndSaveData(files[0], new FileUploadAndValidateResult(),
                            true).ConfigureAwait(false);
                    }
                    finally
                    {
                        // The folder goes away in finally, whether the save succeeds or throws.
                        // After Import, the token and its log file are gone.
                        DirectoryEx.DeleteIfExists(directory, true);
                    }

                    return;
                }
            }

            throw new VallalinNotFoundException("CSV file using provided token " + token + " not found");
        }

        public async Task<VallalinFile> GetLogFile(string token)
        {
            // The token is combined into the path unchecked, so the directory-containment test
            // below is what keeps reads inside DirName.
            var filePath = Path.Combine(DirName, token, LOG_FILE_NAME);
            if (IsInsideDirectory(DirName, Path.GetDirectoryName(filePath)) && File.Exists(filePath))
            {
                var result = new VallalinFile(LOG_FILE_NAME, await File.ReadAllBytesAsync(filePath).ConfigureAwait(false),
                    "text/plain");
                return result;
            }

            throw new VallalinNotFoundException("Log file with provided token " + token + " not found");
        }

        /// <summary>
        /// Returns false only when the file structure is invalid. Otherwise it returns true and
        /// reports data problems through result.Status and lines appended to log.txt in the file's
        /// folder. It writes to the repository only when saveData is true.
        /// </summary>
        private async Task<bool> ParseUploadedFileAndValidateAndSaveData(string filePath, FileUploadAndValidateResult result, bool saveData)
        {
            var path = Path.GetDirectoryName(filePath);
            var additionalAttributes = TryExtractDataAndValidateStructure(filePath, result, out var masterAttribute);
            // Lowercased and trimmed so it can match profile captions, which
            // GetInventoryVarPathByCaption compares in the same normalized form, and the stored
            // attribute names.
            masterAttribute = masterAttribute?.ToLowerInvariant().Trim();
            if (additionalAttributes != null)
            {
                IList<HostConfigurationEntity> allHostsConfigurations = null;
                List<QuasaVo.Processor.State.StateInfo> allHostsStateInfos = null;

                var profileJson = GetProfileJson();

                // A caption found in profile.json names the source of key values. An
                // "ARM:DEVICE.<Prop>" path reads a property of each host's device state. A
                // "metrics..." path reads host configurations of one variable. With no caption
                // match, configurations of variables whose description equals the header are used.
                // A path with any other prefix leaves both lists null.
                var varPath = GetInventoryVarPathByCaption(profileJson, masterAttribute);
                if (varPath != null)
                {
                    if (varPath.StartsWith("ARM:DEVICE"))
                    {
                        var allHosts = await _hostService.GetAll().ConfigureAwait(false);

                        // Every host's actualized state is fetched, with
                        // Environment.ProcessorCount passed to SelectAsync. Hosts whose device
                        // type has no public property of that name, matched case-insensitively,
                        // become null and are dropped.
                        allHostsStateInfos = (await allHosts.SelectAsync(
                                async x =>
                                {
                                    var actualizedStateInfo = await _hostService.GetActualizedStateInfo(x.Id, true);
                                    // For "ARM:DEVICE.Serial" this gives "Serial". Only the
                                    // segment right after the first dot is used.
                                    var varName = varPath.Split(".")[1];

                                    var property = actualizedStateInfo.Device.GetType().GetProperty(
                                        varName,
                                        BindingFlags.Instance
                                        | BindingFlags.Public
                                        | BindingFlags.IgnoreCase);
                                    return property != null ? actualizedStateInfo : null;
                                },
                                Environment.ProcessorCount).ConfigureAwait(false))
                            .SkipNulls()
                            .ToList();
                    }
                    // metrics
                    else if (varPath.StartsWith("metrics"))
                    {
                        var variable = await _variableService.GetVariable(varPath).ConfigureAwait(false);
                        allHostsConfigurations = await _hostConfigurationService
                            .GetAllByVarIds(new HashSet<long> { variable.Id }).ConfigureAwait(false);
                    }
                }
                else
                {
                    var allVariables = await _variableService.GetVariablesByDescription(masterAttribute).ConfigureAwait(false);
                    allHostsConfigurations = await _hostConfigurationService
                        .GetAllByVarIds(allVariables.Select(x => x.Id).ToHashSet()).ConfigureAwait(false);
                }

                // Existing additional attributes whose name equals the header can also supply key
                // values. This lets a previously imported attribute serve as the key column.
                var allHostsAdditionalAttributes = await _hostAdditionalAttributeRepository.Get(masterAttribute).ConfigureAwait(false);
                // Neither the main source nor existing attributes hold any data for the key
                // column, so the whole file is marked Error. The method still returns true, so the
                // token and log are still handed out. If both lists stayed null, this check is
                // skipped.
                if ((allHostsConfigurations != null && !allHostsConfigurations.Any() 
                    && !allHostsAdditionalAttributes.Any())
                    || (allHostsStateInfos != null && !allHostsStateInfos.Any()
                    && !allHostsAdditionalAttributes.Any()))
                {
                    await File.AppendAllLinesAsync(Path.Combine(path, LOG_FILE_NAME),
                        new[] { "Невозможно найти данные по параметру " + masterAttribute }).ConfigureAwait(false);
                    result.Status = FileUploadAndValidateResultStatus.Error;
                    return true;
                }

                List<HostAdditionalAttributeEntity> attributesToBeSaved = new();
                var additionAttributeIdWithError = new List<string>();
                foreach (var additionalAttribute in additionalAttributes)
                {
                    List<HostConfigurationEntity> hostsConfigurations = null;
                    List<QuasaVo.Processor.State.StateInfo> hostsStateInfos = null;
                    if (allHostsConfigurations != null)
                    {
                        // Key values are compared as exact, case-sensitive strings against each
                        // configuration's CurrentValue.
                        hostsConfigurations = allHostsConfigurations.Where(x => x.CurrentValue == additionalAttribute.Id).ToList();
                    }
                    else if(allHostsStateInfos != null)
                    { 
                        hostsStateInfos = allHostsStateInfos.Select(x =>
                        {
                            var varName = varPath.Split(".")[1];

                            var property = x.Device.GetType().GetProperty(
                                varName,
                                BindingFlags.Instance
                                | BindingFlags.Public
                                | BindingFlags.IgnoreCase);
                            var value = property?.GetValue(x.Device);
                            // The property value's ToString() must equal the key exactly. A null
                            // value never matches.
                            return value?.ToString() == additionalAttribute.Id ? x : null;
                        }).SkipNulls().ToList();
                    }
                    List<HostAdditionalAttributeEntity> hostsAdditionalAttributes = allHostsAdditionalAttributes
                        .Where(x => x.Value == additionalAttribute.Id).ToList();
                    if ((hostsConfigurations != null && !hostsConfigurations.Any()
                        && !hostsAdditionalAttributes.Any())
                        || (hostsStateInfos != null && !hostsStateInfos.Any()
                        && !hostsAdditionalAttributes.Any()))
                    {
                        // The log gets one line per distinct unmatched key. The error list still
                        // gets one entry per row, which the count check after the loop relies on.
                        if (!additionAttributeIdWithError.Contains(additionalAttribute.Id))
                        {
                            await File.AppendAllLinesAsync(Path.Combine(path, LOG_FILE_NAME),
                                new[] { "Не найдены агенты для " + masterAttribute + ": " + additionalAttribute.Id }).ConfigureAwait(false);
                        }
                        additionAttributeIdWithError.Add(additionalAttribute.Id);
                        // Status only moves upward in enum order, so a row-level ExistError never
                        // lowers a status that is already higher.
                        if (result.Status < FileUploadAndValidateResultStatus.ExistError)
                        {
                            result.Status = FileUploadAndValidateResultStatus.ExistError;
                        }
                        continue;
                    }
                    // Hosts come from the union of configuration matches, device-state matches and
                    // existing-attribute matches. The HashSet removes hosts found more than once.
                    var hostIds = new HashSet<int>();
                    hostsConfigurations?.ForEach(x => hostIds.Add(x.HostId));
                    hostsStateInfos?.ForEach(x => hostIds.Add(x.Device.Id));
                    hostsAdditionalAttributes.ForEach(x => hostIds.Add(x.HostId));
                    var prevAdditionalAttributes = await _hostAdditionalAttributeRepository.Get(hostIds).ConfigureAwait(false);
                    // Only the first attribute with this parameter name, across all matched hosts,
                    // is looked at. If one exists, no new rows are created for the other hosts.
                    var prevAdditionalAttribute = prevAdditionalAttributes.FirstOrDefault(x => x.Name == additionalAttribute.ParameterName);
                    if (prevAdditionalAttribute == null)
                    {
                        // No host has this parameter yet, so one new attribute per matched host is
                        // queued. This case is not logged and does not change Status.
                        attributesToBeSaved.AddRange(
                            hostIds.Select(hostId => new HostAdditionalAttributeEntity
                            {
                                HostId = hostId, Name = additionalAttribute.ParameterName, 
                                Value = additionalAttribute.ParameterValue
                            }));
                    }
                    else if (prevAdditionalAttribute.Value != additionalAttribute.ParameterValue)
                    {
                        await File.AppendAllLinesAsync(Path.Combine(path, LOG_FILE_NAME),
                            new[] { $"{masterAttribute} {additionalAttribute.Id} - изменяется {additionalAttribute.ParameterName} с {prevAdditionalAttribute.Value} на {additionalAttribute.ParameterValue}" }).ConfigureAwait(false);
                        // The existing entity is changed in place and queued. When the values are
                        // equal, nothing is queued or logged.
                        prevAdditionalAttribute.Value = additionalAttribute.ParameterValue;
                        attributesToBeSaved.Add(prevAdditionalAttribute);
                        if (result.Status < FileUploadAndValidateResultStatus.ExistError)
                        {
                            result.Status = FileUploadAndValidateResultStatus.ExistError;
                        }
                    }
                }

                // Compares row counts, not distinct keys. For example, 3 rows all unmatched gives
                // 3 == 3, which is Error. A file with a header but no data rows gives 0 == 0,
                // which is also Error.
                if (additionAttributeIdWithError.Count == additionalAttributes.Count)
                {
                    result.Status = FileUploadAndValidateResultStatus.Error;
                    return true;
                }

                // During the UploadAndValidate dry run, saveData is false, so the queued changes
                // are only logged and never saved.
                if (saveData && attributesToBeSaved.Any())
                {
                    await _hostAdditionalAttributeRepository.Save(attributesToBeSaved).ConfigureAwait(false);
                }
            }
            else
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks the layout against AdditionalAttributeHeader and returns one record per data row,
        /// or null with result.Error set. The header text of the first column comes back as
        /// masterAttribute.
        /// </summary>
        private static List<AdditionalAttributeRecord> TryExtractDataAndValidateStructure(string filePath, 
            FileUploadAndValidateResult result, out string masterAttribute)
        {
            masterAttribute = null;
            var fileExtension = Path.GetExtension(filePath);
            // The comparison is case-sensitive, so "data.CSV" is rejected.
            if (fileExtension != ".csv")
            {
                result.Error = "Файл должен быть в формате CSV. Попробуйте загрузить его еще раз в верном формате";
                return null;
            }

            using (var reader = new StreamReader(filePath, Encoding.UTF8))
            using (var csv = new CsvReader(reader, new CsvConfiguration(CultureInfo.InvariantCulture) { Delimiter = ";" }, false))
            {
                // The first row must be the header row. An empty file leaves HeaderRecord null.
                csv.Read();
                csv.ReadHeader();
                var headerRow = csv.Context.Reader.HeaderRecord;
                if (headerRow == null)
                {
                    result.Error = "Файл должен быть в формате CSV. Попробуйте загрузить его еще раз в верном формате";
                    return null;
                }

                var templateHeaders = typeof(AdditionalAttributeHeader).GetProperties();
                // The column count must equal the number of AdditionalAttributeHeader properties.
                // Property i is matched to column i.
                if (headerRow.Length != templateHeaders.Length)
                {
                    result.Error = "Файл должен быть в формате CSV. Попробуйте загрузить его еще раз в верном формате";
                    return null;
                }

                for (var i = 0; i < templateHeaders.Length; i++)
                {
                    // The key column's header is free text because it names the master attribute.
                    // Every other header must be one of the names in that property's
                    // NameAttribute.
                    if (templateHeaders[i].Name == "Id")
                    {
                        continue;
                    }
                    var nameAttribute = templateHeaders[i].GetCustomAttribute<NameAttribute>();
                    if (nameAttribute == null || !nameAttribute.Names.Contains(headerRow[i]))
                    {
                        result.Error = "Файл должен быть в формате CSV. Попробуйте загрузить его еще раз в верном формате";
                        return null;
                    }
                }

                masterAttribute = headerRow[0];
                // Rows are read as dynamic objects and accessed as dictionaries keyed by header
                // text. Only the first three columns are taken, in the order key, parameter name,
                // parameter value.
                var additionalAttributes = csv.GetRecords<dynamic>().ToList();
                return additionalAttributes.Select(x =>
                {
                    var additionalAttribute = new AdditionalAttributeRecord();
                    additionalAttribute.Id = ((IDictionary<string, object>)x)[headerRow[0]].ToString();
                    additionalAttribute.ParameterName = ((IDictionary<string, object>)x)[headerRow[1]].ToString();
                    additionalAttribute.ParameterValue = ((IDictionary<string, object>)x)[headerRow[2]].ToString();
                    return additionalAttribute;
                }).ToList();
            }
        }

        private async Task Validate(HostAdditionalAttributeModel model)
        {
            var attributes = await Get(model.HostId).ConfigureAwait(false);
            // Matches on the same host with a different Id count as duplicates, so an update that
            // keeps its own name passes. The name comparison is case-sensitive here.
            if (attributes.Any(x => model.Name == x.Name && model.Id != x.Id))
            {
                throw new VallalinBadRequestException($"Дополнительный атрибут с именем '{model.Name}' уже существует");
            }

            var profileJson = GetProfileJson();

            // The caption lookup uses the normalized name. A null name gives a null caption, which
            // matches nothing.
            var varPath = GetInventoryVarPathByCaption(profileJson, model.Name?.ToLowerInvariant().Trim());
            if (varPath != null)
            {
                if(varPath.StartsWith("ARM:DEVICE"))
                { 
                    var host = await _hostService.GetHostById(model.HostId).ConfigureAwait(false);
                    var actualizedStateInfo = await _hostService.GetActualizedStateInfo(host.Id, true);
                    var varName = varPath.Split(".")[1];

                    var property = actualizedStateInfo.Device.GetType().GetProperty(
                        varName,
                        BindingFlags.Instance
                        | BindingFlags.Public
                        | BindingFlags.IgnoreCase);
                    // The host's device type has a property named by the path, so the attribute
                    // would shadow a main device parameter.
                    if (property != null)
                    {
                        throw new VallalinBadRequestException($"Имя дополнительного атрибута дублирует название основного параметра '{model.Name}'");
                    }
                }
                // metrics
                else if (varPath.StartsWith("metrics"))
                {
                    var variable = await _variableService.GetVariable(varPath).ConfigureAwait(false);
                    // The description must equal the raw name exactly, unlike the normalized
                    // caption match. It counts as a clash only if this host is configured for that
                    // variable.
                    if (variable.Description == model.Name)
                    {
                        var hostConfigurations = await _hostConfigurationService
                            .GetAllByVarIds(new HashSet<long> { variable.Id });
                        if (hostConfigurations.Any(x => x.HostId == model.HostId))
                        {
                            throw new VallalinBadRequestException($"Имя дополнительного атрибута дублирует название основного параметра '{model.Name}'");
                        }
                    }
                }
            }
            else
            { 
                // Without a profile caption, the name is checked against the descriptions of every
                // variable configured on the host.
                var hostConfigurations = await _hostConfigurationService.GetAll(model.HostId).ConfigureAwait(false);
                var variables = await _variableService.GetVariables(hostConfigurations.Select(x => x.ArmParameter.VariableId).ToHashSet())
                    .ConfigureAwait(false);
                if (variables.Any(x => model.Name == x.Description))
                {
                    throw new VallalinBadRequestException($"Имя дополнительного атрибута дублирует название основного параметра '{model.Name}'");
                }
            }
        }

        /// <summary>
        /// Searches every depth under the "main" token for a "caption" property whose lowercased,
        /// trimmed value equals caption, and returns the sibling "path" of the first match, or
        /// null. Callers must pass caption already normalized. For example, {"caption":" Serial
        /// ","path":"ARM:DEVICE.Serial"} with caption "serial" returns "ARM:DEVICE.Serial". "main"
        /// must exist as an object or array.
        /// </summary>
        public static string GetInventoryVarPathByCaption(JObject profileJObject, string caption)
        {
            var path = ((JContainer)profileJObject["main"]).Descendants()
                .OfType<JProperty>()
                .Where(p => p.Name == "caption" && p.Value.ToString().ToLowerInvariant().Trim() == caption)
                .Select(p => p.Parent["path"]).FirstOrDefault();
            return path?.ToString();
        }
        private static bool IsInsideDirectory(string baseDir, string path)
        {
            // A separator is appended to the base so that a sibling like
            // "hostAdditionalAttribute2" does not pass the prefix test. The base folder itself
            // does not count as inside. The comparison is ordinal and case-sensitive.
            var fullBase = Path.GetFullPath(baseDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullBase, StringComparison.Ordinal);
        }

        private static JObject GetProfileJson()
        {
            // profile.json is read from the working directory on every call, so edits take effect
            // without a restart. The root must be a JSON object or the cast throws.
            using (StreamReader file = File.OpenText("profile.json"))
            using (JsonTextReader reader = new JsonTextReader(file))
            {
                var json = (JObject)JToken.ReadFrom(reader);
                return json;
            }
        }
    }
}
