/*
 * Builds diagnostic zip archives for one host, returned as in-memory files. The full log resolves
 * the host, its profile and its attached software with their profiles, then writes several files
 * into a GUID-named scratch directory: device.txt, system_events.csv, the support-bundle action
 * outputs, system.txt and one id_map_{id}.csv per host. The events-only log writes just
 * system_events.csv. Both methods zip the directory, read the zip into memory and delete both the
 * directory and the zip in a finally block. Two Mustache generators, compiled once in the
 * constructor, render the two text files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Vallalin.Common.ApiModels;
using Vallalin.Common.ApiModels.Licensing;
using Vallalin.Common.Exceptions;
using Vallalin.Common.Extensions;
using Vallalin.Common.Licensing;
using Vallalin.Common.Profile;
using Vallalin.Common.Services.Config;
using Vallalin.Common.Types;
using Vallalin.Dal.Comparers;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Extensions;
using Vallalin.Dal.Repositories.DeviceModel;
using Vallalin.Dal.Repositories.DeviceProfile;
using Vallalin.Dal.Repositories.EntityType;
using Vallalin.Dal.Repositories.HostConfiguration;
using Vallalin.Dal.Repositories.HostEvent;
using Vallalin.Dal.Repositories.IdMap;
using Vallalin.Inventory.ApiValues;
using Vallalin.Inventory.DeviceModels;
using Vallalin.Common.ServiceInterfaces;
using Vallalin.SharedLogic.AppVersion;
using Vallalin.SharedLogic.Licensing;
using Vallalin.SharedLogic.Mustache;
using Vallalin.SharedLogic.Polling;
using Vallalin.SharedLogic.Types;
using log4net;
using Mustache;

namespace Vallalin.SharedLogic.Services
{
  public class HostLogService
  {
    private readonly DeviceModelDataCollector _collector;
    private readonly ConfigService _configService;
    private readonly HostInfoFactory _hostInfoFactory;
    private readonly LicenseService _licenseService;
    private readonly IVallalinVersionProvider _vallalinVersionProvider;
    private readonly IEntityTypeRepository _entityTypeRepository;
    private readonly IIdMapRepository _idMapRepository;
    private readonly HostService _hostService;
    private readonly ProfileJsonDatabaseService _profileService;
    private readonly HostEventRepository _hostEventRepository;
    private readonly IHostConfigurationRepository _hostConfigurationRepository;
    private readonly IDeviceProfileRepository _deviceProfileRepository;
    private readonly IDeviceModelRepository _deviceModelRepository;

    /// <summary>
    /// Compiled from DeviceLogTemplate.txt in CompileTextGenerators and reused for every device.txt
    /// render.
    /// </summary>
    private Generator _deviceTextGenerator;

    /// <summary>
    /// Compiled from VallalinTemplate.txt and reused for every system.txt render.
    /// </summary>
    private Generator _vallalinTextGenerator;

    private readonly ILog _log = LogManager.GetLogger(typeof(HostLogService));

    public HostLogService(HostService hostService,
      ConfigService configService,
      ProfileJsonDatabaseService profileService,
      HostEventRepository hostEventRepository,
      IHostConfigurationRepository hostConfigurationRepository,
      IDeviceProfileRepository deviceProfileRepository,
      IDeviceModelRepository deviceModelRepository,
      DeviceModelDataCollector collector,
      HostInfoFactory hostInfoFactory,
      LicenseService licenseService,
      IVallalinVersionProvider vallalinVersionProvider,
      IEntityTypeRepository entityTypeRepository,
      IIdMapRepository idMapRepository)
    {
      _hostService = hostService;
      _configService = configService;
      _profileService = profileService;
      _hostEventRepository = hostEventRepository;
      _hostConfigurationRepository = hostConfigurationRepository;
      _deviceProfileRepository = deviceProfileRepository;
      _deviceModelRepository = deviceModelRepository;
      _collector = collector;
      _hostInfoFactory = hostInfoFactory;
      _licenseService = licenseService;
      _vallalinVersionProvider = vallalinVersionProvider;
      _entityTypeRepository = entityTypeRepository;
      _idMapRepository = idMapRepository;

      // Templates are read from disk here, so a missing or invalid template file makes
      // construction itself throw.
      CompileTextGenerators();
    }

    public async Task<VallalinFile> GetFullHostLog(int hostId)
    {
      // The directory and the zip are relative to the current working directory. The random GUID
      // prefix keeps concurrent calls for the same host from sharing a directory or overwriting
      // each other's zip.
      string directoryName = Guid.NewGuid()
        .ToString();
      // The returned file is named diag{hostId}.zip. For example, host 12 gives diag12.zip, while
      // the temporary file on disk is "<guid>_diag12.zip".
      string zipFileName = $"diag{hostId}.zip";
      string zipFileFullName = directoryName + "_" + zipFileName;
      _log.Debug("Started generating " + zipFileFullName);

      VallalinFile result;
      try
      {
        HostEntity host = await _hostService.GetHostById(hostId);
  
        // Every profile is resolved before the directory is created, so a not-found error stops
        // the call before anything is written.
        var profile = await _profileService.TryFindProfile(host.Model.Id, host.ProfileId, true);
        if (profile == null)
        {
          throw new VallalinNotFoundException($"Profile for model {host.Model.Name} with ID={host.Model.Id} and profile ID={host.ProfileId} not found");
        }
  
        // Commit ids of the host's model and profile are recorded in device.txt next to the model
        // and profile ids.
        var modelCommitId = (await _deviceModelRepository.FindOne(host.Model.Id)).CommitId;
        var profileCommitId = (await _deviceProfileRepository.FindOne(host.ProfileId)).CommitId;
  
        // Dictionary.Add throws if HostEntityComparer treats two attached software entries as
        // equal.
        var softwareWithProfiles = new Dictionary<HostEntity, ProfileInfo>(new HostEntityComparer());
        var softwareList = await _hostService.GetAttachedSoftware(host.Id);
        foreach (var software in softwareList)
        {
          var softwareProfile = await _profileService.TryFindProfile(software.Model.Id, software.ProfileId, true);
          if (softwareProfile == null)
          {
            throw new VallalinNotFoundException($"Profile for model {software.Model.Name} with ID={software.Model.Id} and profile ID={software.ProfileId} not found");
          }
          softwareWithProfiles.Add(software, softwareProfile);
        }
  
        // The steps that follow all write into this directory and can run in any order. It must
        // exist before any of them runs.
        Directory.CreateDirectory(directoryName);
  
        await CollectAndWriteDeviceMetaInfo(host, softwareWithProfiles, profile, directoryName, modelCommitId, profileCommitId);
  
        await CollectAndWriteVallalinEvents(host, softwareList, profile, directoryName);
  
        await CollectAndWriteDeviceEvents(host, softwareWithProfiles, profile, directoryName);
  
        await CollectAndWriteVallalinInfo(directoryName);
  
        await CollectAndWriteIdMap(host, profile, softwareWithProfiles, directoryName);
  
        _log.Debug("Finished writing data for " + zipFileFullName);
  
        // Zips everything written above, including any support-bundle files produced by
        // CollectAndWriteDeviceEvents.
        ZipFile.CreateFromDirectory(directoryName, zipFileFullName);
  
        result = new VallalinFile(zipFileName, await File.ReadAllBytesAsync(zipFileFullName), "application/zip");
        _log.Debug("Finished zipping data for " + zipFileFullName);
      }
      finally
      {
        if (Directory.Exists(directoryName))
        {
          Directory.Delete(directoryName, true);
        }

        File.Delete(zipFileFullName);
      }

      _log.Debug("Finished generating " + zipFileFullName);
      return result;
    }

    public async Task<VallalinFile> GetOnlyHostEventsLog(int hostId)
    {
      string directoryName = Guid.NewGuid()
        .ToString();
      // Uses a different name from the full log, host_{hostId}.zip, so the two archives can be
      // told apart.
      string zipFileName = $"host_{hostId}.zip";
      
      string zipFileFullName = directoryName + "_" + zipFileName;

      try
      {
        HostEntity host = await _hostService.GetHostById(hostId);

        var profile = await _profileService.TryFindProfile(host.Model.Id, host.ProfileId, true);
        if (profile == null)
        {
          throw new VallalinNotFoundException($"Profile for model {host.Model.Name} with ID={host.Model.Id} and profile ID={host.ProfileId} not found");
        }

        var softwareList = await _hostService.GetAttachedSoftware(host.Id);

        Directory.CreateDirectory(directoryName);

        // Only the event CSV is written here. No device metadata, support bundles, system info or
        // id maps are collected.
        await CollectAndWriteVallalinEvents(host, softwareList, profile, directoryName);

        ZipFile.CreateFromDirectory(directoryName, zipFileFullName);

        var result = new VallalinFile(zipFileName, await File.ReadAllBytesAsync(zipFileFullName), "application/zip");
        return result;
      }
      finally
      {
        if (Directory.Exists(directoryName))
        {
          Directory.Delete(directoryName, true);
        }

        File.Delete(zipFileFullName);
      }
    }

    private async Task CollectAndWriteDeviceMetaInfo(
      HostEntity host,
      Dictionary<HostEntity,
        ProfileInfo> softwareWithProfiles,
      ProfileInfo profile,
      string directoryName,
      string modelCommitId,
      string profileCommitId)
    {
      // The local server time and the host's device time derived from it are both stored in the
      // note.
      var nowTime = DateTime.Now;
      var deviceTime = host.GetDeviceTime(nowTime);
      var result = new DeviceNote(
        profile.Model.ModelId.ToString(),
        profile.ProfileId.ToString(),
        profile.Model.Name,
        host.SerialNumber,
        modelCommitId,
        profileCommitId,
        nowTime,
        deviceTime);

      // Only inventory-scope variables that belong to a block are kept, grouped by block id. All
      // variables of a group share the same Block.
      var varsGroupedInBlocks = GetInventoryVarsFromProfile(profile)
        .Where(x => x.Block != null).GroupBy(x => x.Block.Id);
      foreach (var varsInOneBlock in varsGroupedInBlocks)
      {
        var paramsInOneBlock = await GetParamsFromVarsInOneBlock(host, varsInOneBlock);

        // Within one block, the parameters are grouped by their Index and sorted ascending. Each
        // index becomes its own BlockNote. For example, a block whose parameters have indexes 0
        // and 1 yields two notes with the same name, one for index 0 and one for index 1.
        var paramsForManyBlocks =
          paramsInOneBlock.GroupBy(x => x.Item1.Index)
            .OrderBy(x => x.Key);
        foreach (var paramsGroupedByIndexInOneBlock in paramsForManyBlocks)
        {
          string blockName = varsInOneBlock.First().Block.Description;
          // The block's Description is used as its heading, and its Name is used when the
          // description is empty or whitespace.
          if (string.IsNullOrWhiteSpace(blockName))
            blockName = varsInOneBlock.First().Block.Name;

          var blockNote = new BlockNote(blockName, paramsGroupedByIndexInOneBlock.Key);

          foreach (var parameter in paramsGroupedByIndexInOneBlock)
          {
            var hostConfiguration = await _hostConfigurationRepository.FindBy(host.Id, parameter.Item1.Id);

            // A missing configuration, a null value or the literal text "null" in any letter case
            // all become an empty string in the note.
            var rawConfigValue = hostConfiguration?.CurrentValue != null &&
                                 hostConfiguration.CurrentValue.ToLower() != "null"
              ? hostConfiguration.CurrentValue
              : string.Empty;

            var parameterNote = new ParameterNote(parameter.Item2.Description, rawConfigValue);

            blockNote.Parameters.Add(parameterNote);
          }

          result.Blocks.Add(blockNote);
        }
      }

      // The software section is added after all blocks, so it is available when the template is
      // rendered.
      await FillBySoftware(result, softwareWithProfiles);

      string renderedResult = _deviceTextGenerator.Render(result);

      // The rendered template is passed through RemoveCR before it is written as device.txt.
      string postProcessedResult = renderedResult.RemoveCR();

      await File.WriteAllTextAsync(Path.Combine(directoryName, "device.txt"), postProcessedResult);
    }

    private async Task CollectAndWriteVallalinEvents(
      HostEntity host,
      IList<HostEntity> softwareList,
      ProfileInfo profileInfo,
      string directoryName)
    {
      // Whether the profile exposes the DeviceTime well-known variable controls both the CSV
      // header and each event row, so the two calls below must receive the same flag.
      bool supportDeviceTime = profileInfo.WellKnownVariables.ContainsKey(WellKnownVariables.DeviceTime);

      // The set gathers the host and all its software ids without duplicates, so a single
      // repository query returns the events for all of them.
      HashSet<int> hostIds = new HashSet<int>(softwareList.Select(x => x.Id));
      hostIds.Add(host.Id);

      IList<HostEventEntity> hostEvents = await _hostEventRepository.GetHostEvents(hostIds);

      var resultFileText = new StringBuilder();
      VallalinEventsWriter.WriteHeaderForVallalinEvents(resultFileText, supportDeviceTime);
      VallalinEventsWriter.WriteEvents(resultFileText, hostEvents, supportDeviceTime);
      // Written with Encoding.UTF8, which places a byte-order mark at the start of the file.
      await File.WriteAllTextAsync(Path.Combine(directoryName, "system_events.csv"), resultFileText.ToString(), Encoding.UTF8);
    }

    private async Task CollectAndWriteDeviceEvents(HostEntity host, Dictionary<HostEntity, ProfileInfo> softwareWithProfiles, ProfileInfo profile, string directoryName)
    {
      // The host's own support-bundle files keep their plain names. Only software files receive a
      // numeric suffix.
      await CollectAndWriteDeviceEventsImpl(host, profile, directoryName);

      int i = 0;
      // Software is numbered in ascending Id order, so the suffix does not depend on dictionary
      // order. For example, software ids 7 and 3 get suffix _0 for id 3 and _1 for id 7.
      foreach (var softwareWithProfile in softwareWithProfiles.OrderBy(x => x.Key.Id))
      {
        await CollectAndWriteDeviceEventsImpl(softwareWithProfile.Key, softwareWithProfile.Value, directoryName, i);
        i++;
      }
    }

    private async Task CollectAndWriteVallalinInfo(string directoryName)
    {
      string version = await _vallalinVersionProvider.GetRawVersion()
        .ConfigureAwait(false);
      // Only licenses in the Assigned state count. With none, the fixed no-license message is
      // kept.
      var licenses = (await _licenseService.GetLicenses()).Where(x => x.State == LicenseState.Assigned)
        .ToList();
      string licenseMessage = "Нет активной лицензии";
      if (licenses.Any())
      {
        // The device count is the sum over all assigned licenses. For example, licenses for 10 and
        // 5 devices give 15.
        licenseMessage =
          $"Лицензирован для {licenses.Sum(x => x.LicenseInfo.MaxDeviceCount)} подключений оборудования.";
        // Activation dates are appended only if at least one license has one. Dates are the date
        // part of the UTC value, formatted dd.MM.yyyy and followed by the license id in
        // parentheses.
        if (licenses.Any(x => x.LicenseInfo.ActivationDateUtc.HasValue))
        {
          // With exactly one license this branch is reached only when that license has a date.
          // With several, only the licenses that have a date are listed, separated by commas.
          if (licenses.Count == 1)
          {
            licenseMessage += $" Дата активации {licenses.Single().LicenseInfo.ActivationDateUtc?.Date.ToString("dd.MM.yyyy")} ({licenses.Single().LicenseInfo.LicenseId})";
          }
          else
            licenseMessage +=
              $" Даты активаций {string.Join(",", licenses.Where(x => x.LicenseInfo.ActivationDateUtc.HasValue).Select(x => x.LicenseInfo.ActivationDateUtc?.Date.ToString("dd.MM.yyyy") + " (" + x.LicenseInfo.LicenseId + ")"))}";
        }
      }

      var vallalinNote = new VallalinNote(version, licenseMessage);
      string result = _vallalinTextGenerator.Render(vallalinNote);

      await File.WriteAllTextAsync(Path.Combine(directoryName, "system.txt"), result);
    }

    private async Task CollectAndWriteIdMap(HostEntity host, ProfileInfo profile, Dictionary<HostEntity, ProfileInfo> softwareWithProfiles, string directoryName)
    {
      // A copy is used so that adding the main host leaves the caller's dictionary unchanged. Add
      // throws if the host equals one of the software keys.
      var hosts = new Dictionary<HostEntity, ProfileInfo>(softwareWithProfiles);
      hosts.Add(host, profile);

      foreach (var h in hosts)
      {
        var sb = new StringBuilder();

        // Each per-host CSV starts with a fixed three-column header: entity type, global string id
        // and numeric database id.
        sb.Append("Тип объекта");
        sb.Append(",");
        sb.Append("Глобальный строковый идентификатор");
        sb.Append(",");
        sb.Append("Цифровой ID объекта в БД СМД");
        sb.AppendLine();

        var hostId = h.Key;
        var hostProfileInfo = h.Value;

        var modelEntityType = await _entityTypeRepository.Get(EntityTypeId.Model).ConfigureAwait(false);
        var modelIdMap = await _idMapRepository.GetAsync(hostId.Model.Id, EntityTypeId.Model).ConfigureAwait(false);
        // Row order is the model, then the profile if one is set, then every block and variable
        // that has an Id, in the order the profile lists them.
        WriteIdMapRow(modelIdMap, modelEntityType, sb);

        if (hostProfileInfo.ProfileId.HasValue)
        {
          var profileIdMap = await _idMapRepository.GetAsync(hostProfileInfo.ProfileId.Value, EntityTypeId.Profile).ConfigureAwait(false);
          var profileEntityType = await _entityTypeRepository.Get(EntityTypeId.Profile).ConfigureAwait(false);
          WriteIdMapRow(profileIdMap, profileEntityType, sb);
        }

        foreach (var block in hostProfileInfo.AllBlocks)
        {
          if (block.Id.HasValue)
          {
            var blockIdMap = await _idMapRepository.GetAsync(block.Id.Value, EntityTypeId.Block).ConfigureAwait(false);
            var blockEntityType = await _entityTypeRepository.Get(EntityTypeId.Block).ConfigureAwait(false);
            WriteIdMapRow(blockIdMap, blockEntityType, sb);
          }
        }

        foreach (var variable in hostProfileInfo.AllVariables)
        {
          if (variable.Id.HasValue)
          {
            var variableIdMap = await _idMapRepository.GetAsync(variable.Id.Value, EntityTypeId.Variable).ConfigureAwait(false);
            var variableEntityType = await _entityTypeRepository.Get(EntityTypeId.Variable).ConfigureAwait(false);
            WriteIdMapRow(variableIdMap, variableEntityType, sb);
          }
        }

        var result = sb.ToString();

        // One file per host, named by its database id, so the main host and each software entry
        // each get a separate id_map file.
        await File.WriteAllTextAsync(Path.Combine(directoryName, $"id_map_{hostId.Id}.csv"), result, Encoding.UTF8);
      }
    }

    private async Task CollectAndWriteDeviceEventsImpl(
      HostEntity host,
      ProfileInfo hostProfile,
      string directoryName,
      int? index = null)
    {
      // Only actions recognised as support-bundle actions are parsed and run. A profile without
      // any produces no files.
      var supportBundleActions = hostProfile.Actions.Where(SupportBundleActionInfo.IsSupportBundleAction)
        .Select(SupportBundleActionInfo.Parse)
        .ToList();

      // Host info is created once, with the configured ipmitool path, and shared by every action
      // of this host.
      var hostInfo = _hostInfoFactory.Create(host, _configService.IpmiToolPath);
      foreach (var supportBundleAction in supportBundleActions)
      {
        var supportBundleFileName = supportBundleAction.SupportBundleFileName;
        // The index is set only for software, so several software entries with the same bundle
        // file name do not overwrite each other or the host's file.
        if (index.HasValue)
          supportBundleFileName = $"{supportBundleFileName}_{index.Value}";

        // The collector runs the named action and writes its output to the given path inside the
        // scratch directory.
        await _collector.RunAction(
          hostInfo,
          hostProfile,
          supportBundleAction.Action.Name,
          Path.Combine(directoryName, supportBundleFileName));
      }
    }

    private async Task FillBySoftware(DeviceNote result, Dictionary<HostEntity, ProfileInfo> softwareWithProfiles)
    {
      // Entries are added in dictionary enumeration order. Each one needs its own model and
      // profile lookups to get the commit ids.
      foreach (var softwareWithProfile in softwareWithProfiles)
      {
        var modelCommitId = (await _deviceModelRepository.FindOne(softwareWithProfile.Key.Model.Id)).CommitId;
        var profileCommitId = (await _deviceProfileRepository.FindOne(softwareWithProfile.Key.ProfileId)).CommitId;

        var softwareNote = new SoftwareNote(
          softwareWithProfile.Key.Model.Id.ToString(),
          softwareWithProfile.Key.ProfileId.ToString(),
          softwareWithProfile.Key.Model.Name,
          modelCommitId,
          profileCommitId);

        result.SoftwareList.Add(softwareNote);
      }
    }

    /// <summary>
    /// Collects inventory-scope variables from object blocks first, then from list blocks. It
    /// returns an empty list when there are none.
    /// </summary>
    static List<VariableInfo> GetInventoryVarsFromProfile(ProfileInfo profile)
    {
      var list = new List<VariableInfo>();

      foreach (var objectBlock in profile.ObjectBlocks)
      {
        foreach (var variable in objectBlock.Vars)
        {
          if (variable.Scope == VariableScope.Inventory)
          {
            list.Add(variable);
          }
        }
      }

      foreach (var listBlock in profile.ListBlocks)
      {
        foreach (var variable in listBlock.Vars)
        {
          if (variable.Scope == VariableScope.Inventory)
          {
            list.Add(variable);
          }
        }
      }

      return list;
    }

    /// <summary>
    /// Pairs every device-model parameter tied to each variable for this host with that variable.
    /// Variables without an Id are skipped, so the result can be empty.
    /// </summary>
    private async Task<List<Tuple<DeviceModelParameterEntity, VariableInfo>>> GetParamsFromVarsInOneBlock(HostEntity host, IGrouping<int?, VariableInfo> varsInOneBlock)
    {
      var allParams = new List<Tuple<DeviceModelParameterEntity, VariableInfo>>();

      foreach (var variable in varsInOneBlock)
      {
        if (variable.Id != null)
        {
          HashSet<DeviceModelParameterEntity> parameters = await _deviceProfileRepository
            .GetAllParametersFromApiVariable(variable.Id.Value, host.Id);

          foreach (var parameterEntity in parameters)
          {
            allParams.Add(new Tuple<DeviceModelParameterEntity, VariableInfo>(parameterEntity, variable));
          }
        }
      }

      return allParams;
    }

    /// <summary>
    /// Both entities must be non-null. The string cells go through ToCsvCell, and the numeric id is
    /// appended as is.
    /// </summary>
    private static void WriteIdMapRow(IdMapEntity modelIdMap, EntityTypeEntity modelEntityType, StringBuilder sb)
    {
      sb.Append(modelEntityType.Name.ToCsvCell());
      sb.Append(",");
      sb.Append(modelIdMap.GlobalUniqueId.ToCsvCell());
      sb.Append(",");
      sb.Append(modelIdMap.NumericId);
      sb.AppendLine();
    }

    private void CompileTextGenerators()
    {
      // A single compiler instance builds both generators.
      var compiler = new FormatCompiler();

      string deviceTemplateText =
        File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Mustache", "Templates", "DeviceLogTemplate.txt"));
      _deviceTextGenerator = compiler.Compile(deviceTemplateText);

      string vallalinTemplateText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Mustache", "Templates", "VallalinTemplate.txt"));
      _vallalinTextGenerator = compiler.Compile(vallalinTemplateText);
    }
  }
}
