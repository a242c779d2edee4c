#nullable enable
using Autofac;
using Vallalin.Common.ApiModels.HostSettings;
using Vallalin.Common.Contracts.Attributes;
using Vallalin.Common.Enums;
using Vallalin.Common.Exceptions;
using Vallalin.Common.IO;
using Vallalin.Common.Types;
using Vallalin.Inventory;
using ApiValues = Vallalin.Inventory.ApiValues;
using Vallalin.SharedLogic.Services.DeviceSettings;
using log4net;
using System.Configuration;

namespace Vallalin.SharedLogic.Services.HostSettings
{
	[RegisterAsSingleton]
	public class HostSettingsRepository
    {
        private readonly DeviceSettingsStorageSettingsService _deviceSettingsStorageSettingsService;
        private readonly Common.Services.Config.NetworkStorageProperties _networkStorageProperties;

        public static readonly string HostSettingsRootPath;
        public static readonly string SettingsFileExtension;

        /// <summary>
        /// Runs once per process before first use: a missing HostSettingsRootPath app setting falls
        /// back to the relative "HostSettings", which resolves against the current working
        /// directory. If creating the directory throws, every later use of the type fails with a
        /// TypeInitializationException.
        /// </summary>
        static HostSettingsRepository()
        {
            HostSettingsRootPath = System.Configuration.ConfigurationManager.AppSettings[nameof(HostSettingsRootPath)] != null
                ? System.Configuration.ConfigurationManager.AppSettings[nameof(HostSettingsRootPath)]!
                : "HostSettings";
            SettingsFileExtension = ".cfg";
            DirectoryEx.CreateIfNotExists(HostSettingsRootPath);
        }

        public HostSettingsRepository(
            DeviceSettingsStorageSettingsService deviceSettingsStorageSettingsService,
            Common.Services.Config.NetworkStorageProperties networkStorageProperties)
        {
            _deviceSettingsStorageSettingsService = deviceSettingsStorageSettingsService;
            _networkStorageProperties = networkStorageProperties;
        }

        /// <summary>
        /// Local entries come first, then network entries; each model carries its Location so
        /// callers can later pass it back to GetHostSettingsFilePath or Delete. The same file name
        /// can appear in both locations, because nothing deduplicates them.
        /// </summary>
        public async Task<IEnumerable<HostSettingsFileInfoModel>> GetAllFileInfos(int hostId, string profile)
        {
            var result = new List<HostSettingsFileInfoModel>();
            var filesFromLocalStorage = GetAllFileInfosInternal(hostId, profile, HostSettingsRootPath, HostSettingLocation.Local);
            result.AddRange(filesFromLocalStorage);

            // Returns null when remote storage is off, so the listing then holds only local files
            // and does not throw.
            var networkStorageRootPath = await GetPathToNetworkStorageRoot().ConfigureAwait(false);
            if (networkStorageRootPath != null)
            {
                var filesFromNetworkStorage = GetAllFileInfosInternal(hostId, profile, networkStorageRootPath, HostSettingLocation.NetworkStorage);
                result.AddRange(filesFromNetworkStorage);
            }

            return result;
        }

        /// <summary>
        /// The location follows the current remote-storage setting, not a caller choice. The file
        /// name uses the local time as ddMMyyyy-HHmm, so two saves in the same minute for the same
        /// host, profile and kind yield the same path.
        /// </summary>
        public async Task<string> CreateNewFileName(HostInfo hostInfo, string actionType)
        {
            var pathToRoot = await GetPathToRoot().ConfigureAwait(false);
            var subDirName = GetSubDirName(actionType);
            // CustomData must hold a "profile" entry, or the indexer throws; the profile and kind
            // are checked to stay under the host directory.
            var directory = CombineUnderBase(Path.Combine(pathToRoot!, hostInfo.HostId.ToString()), hostInfo.CustomData!["profile"].ToString()!, subDirName);
            DirectoryEx.CreateIfNotExists(directory);
            var result = Path.Combine(directory, $"device_settings_{DateTime.Now:ddMMyyyy-HHmm}{SettingsFileExtension}");
            return result;
        }

        /// <summary>
        /// Only builds the path and does not check that the file exists. A model with a network
        /// Location while remote storage is off raises a bad request. A name such as "../x.cfg" is
        /// rejected by CombineUnderBase.
        /// </summary>
        public async Task<string> GetHostSettingsFilePath(int hostId, string profile, string actionType, HostSettingsFileInfoModel hostSettingsFileInfoModel)
        {
            var pathToRoot = await GetPathToRoot(hostSettingsFileInfoModel.Location).ConfigureAwait(false);
            var subDirName = GetSubDirName(actionType);
            var directory = CombineUnderBase(Path.Combine(pathToRoot!, hostId.ToString()),
                profile,
                subDirName);
            var result = CombineUnderBase(directory,
                hostSettingsFileInfoModel.Name);
            return result;
        }

        /// <summary>
        /// Files are grouped first by location, then by settings kind, and each group is deleted by
        /// exact name. A network group is skipped silently when remote storage is off. A missing
        /// host profile directory throws not found, possibly after an earlier location's files were
        /// already deleted.
        /// </summary>
        public async Task Delete(int hostId, string profile, IEnumerable<HostSettingsFileInfoModel> hostSettingsFileInfoModels)
        {
            var groupedByLocation = hostSettingsFileInfoModels.GroupBy(x => x.Location);
            foreach (var groupByLocation in groupedByLocation)
            {
                var pathToRoot = await GetPathToRoot(groupByLocation.Key, throwIfNetworkNotFound: false).ConfigureAwait(false);
                if (pathToRoot != null)
                {
                    var hostDirName = CombineUnderBase(Path.Combine(pathToRoot, hostId.ToString()), profile);
                    if (Directory.Exists(hostDirName))
                    {
                        var grouped = groupByLocation.GroupBy(x => x.HostSettings);
                        foreach (var group in grouped)
                        {
                            DeleteFiles(hostDirName, group.Key, group
                                .AsEnumerable()
                                .Select(x => x.Name)
                                .ToHashSet());
                        }
                    }
                    else
                    {
                        throw new VallalinNotFoundException("Directory not found");
                    }
                }
            }
        }

        /// <summary>
        /// Recursively removes the host's profile directory in each location; missing directories
        /// and disabled network storage are ignored.
        /// </summary>
        public async Task Delete(int hostId, string profile)
        {
            foreach (HostSettingLocation location in Enum.GetValues(typeof(HostSettingLocation)))
            {
                var pathToRoot = await GetPathToRoot(location, throwIfNetworkNotFound: false).ConfigureAwait(false);
                if (pathToRoot != null)
                {
                    var hostDirName = CombineUnderBase(Path.Combine(pathToRoot, hostId.ToString()), profile);
                    DirectoryEx.DeleteIfExists(hostDirName, true);
                }
            }
        }

        /// <summary>
        /// Deletes every subdirectory of each root but keeps the root itself and any files directly
        /// inside it.
        /// </summary>
        public async Task Clear()
        {
            foreach (HostSettingLocation location in Enum.GetValues(typeof(HostSettingLocation)))
            {
                var pathToRoot = await GetPathToRoot(location, throwIfNetworkNotFound: false).ConfigureAwait(false);
                if (pathToRoot != null && Directory.Exists(pathToRoot))
                {
                    var dirs = Directory.GetDirectories(pathToRoot);
                    foreach (var dir in dirs)
                    {
                        DirectoryEx.DeleteIfExists(dir, true);
                    }
                }
            }
        }

        /// <summary>
        /// Only directories whose names parse as integers are candidates. With hostIds {1, 2},
        /// directory "7" is removed while "7a" and "2" stay.
        /// </summary>
        public async Task DeleteExcept(ISet<int> hostIds)
        {
            foreach (HostSettingLocation location in Enum.GetValues(typeof(HostSettingLocation)))
            {
                var pathToRoot = await GetPathToRoot(location, throwIfNetworkNotFound: false).ConfigureAwait(false);
                if (pathToRoot != null && Directory.Exists(pathToRoot))
                {
                    var dirs = Directory.GetDirectories(pathToRoot);
                    foreach (var dir in dirs)
                    {
                        var dirName = Path.GetFileName(dir);
                        if (int.TryParse(dirName, out var dirNameInt))
                        {
                            if (!hostIds.Contains(dirNameInt))
                            {
                                DirectoryEx.DeleteIfExists(dir, true);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A null location follows the remote-storage setting. Local always maps to the local root.
        /// Every other enum value is treated as network storage, which yields null or a bad request
        /// when remote storage is off, depending on throwIfNetworkNotFound.
        /// </summary>
        private async Task<string?> GetPathToRoot(HostSettingLocation? location = default, bool throwIfNetworkNotFound = true)
        {
            if (location == null)
            {
                if ((await _deviceSettingsStorageSettingsService.GetSettings().ConfigureAwait(false)).UseRemoteStorage)
                {
                    return Path.Combine(_networkStorageProperties.MountPoint, HostSettingsRootPath);
                }
                return HostSettingsRootPath;
            }
            switch (location)
            {
                case HostSettingLocation.Local:
                    return HostSettingsRootPath;
                default:
                    if ((await _deviceSettingsStorageSettingsService.GetSettings().ConfigureAwait(false)).UseRemoteStorage)
                    {
                        return Path.Combine(_networkStorageProperties.MountPoint, HostSettingsRootPath);
                    }
                    if (throwIfNetworkNotFound)
                    {
                        throw new VallalinBadRequestException("Network storage is not configured");
                    }
                    return null;
            }
        }

        /// <summary>
        /// Same mapping as the network branch of GetPathToRoot, but it never throws, which lets
        /// listing quietly skip network storage.
        /// </summary>
        private async Task<string?> GetPathToNetworkStorageRoot()
        {
            if ((await _deviceSettingsStorageSettingsService.GetSettings().ConfigureAwait(false)).UseRemoteStorage)
            {
                return Path.Combine(_networkStorageProperties.MountPoint, HostSettingsRootPath);
            }
            return null;
        }

        /// <summary>
        /// Save and apply actions for the same kind share one directory, so a file saved by one
        /// action can be found by the other. Matching ignores case, and any other action throws
        /// NotSupportedException. ToString("G") gives the enum member name.
        /// </summary>
        private string GetSubDirName(string actionType)
        {
            if (string.Equals(actionType, ApiValues.Actions.SaveBiosSettings, StringComparison.InvariantCultureIgnoreCase) ||
                string.Equals(actionType, ApiValues.Actions.ApplyBiosSettings, StringComparison.InvariantCultureIgnoreCase))
            {
                return HostSettingsKind.Bios.ToString("G");
            } else if (string.Equals(actionType, ApiValues.Actions.SaveBmcSettings, StringComparison.InvariantCultureIgnoreCase) ||
                string.Equals(actionType, ApiValues.Actions.ApplyBmcSettings, StringComparison.InvariantCultureIgnoreCase))
            {
                return HostSettingsKind.Bmc.ToString("G");
            }
            throw new NotSupportedException($"{actionType} is not supported");
        }

        /// <summary>
        /// Returns an empty list when the host profile directory does not exist, so a host that was
        /// never saved lists nothing rather than failing.
        /// </summary>
        private List<HostSettingsFileInfoModel> GetAllFileInfosInternal(int hostId, string profile, string pathToRoot, HostSettingLocation location)
        {
            var result = new List<HostSettingsFileInfoModel>();
            var hostDirName = CombineUnderBase(
                Path.Combine(pathToRoot, hostId.ToString()),
                profile);
            if (Directory.Exists(hostDirName))
            {
                foreach (HostSettingsKind item in Enum.GetValues(typeof(HostSettingsKind)))
                {
                    result.AddRange(GetFileInfos(hostDirName, item, location));
                }
            }
            return result;
        }

        /// <summary>
        /// Only .cfg files directly inside the kind directory are listed. Created is the file
        /// system creation time in local time.
        /// </summary>
        private IEnumerable<HostSettingsFileInfoModel> GetFileInfos(string hostDirName, HostSettingsKind settingsKind, HostSettingLocation location)
        {
            var result = new List<HostSettingsFileInfoModel>();
            var actionDirName = Path.Combine(
                hostDirName,
                settingsKind.ToString("G"));
            if (Directory.Exists(actionDirName))
            {
                var files = Directory.GetFiles(actionDirName, $"*{SettingsFileExtension}", SearchOption.TopDirectoryOnly);
                foreach (var item in files)
                {
                    var fileInfo = new FileInfo(item);
                    var fileInfoModel = new HostSettingsFileInfoModel
                    {
                        Name = fileInfo.Name,
                        Created = fileInfo.CreationTime,
                        SizeInBytes = fileInfo.Length,
                        HostSettings = settingsKind,
                        Location = location
                    };
                    result.Add(fileInfoModel);
                }
            }
            return result;
        }

        /// <summary>
        /// Prepend puts the base first so Path.Combine joins it with the parts. The check compares
        /// full paths: base "HostSettings/5" with part "../6" gives relative "../6" and throws,
        /// while "a/../b" gives "b" and passes. A rooted part makes Path.Combine drop the base,
        /// which shows up as a ".." or rooted relative path and also throws. A name like "..cfg"
        /// passes because it lacks a following separator.
        /// </summary>
        private static string CombineUnderBase(string basePath, params string[] parts)
        {
            var result = Path.Combine(parts.Prepend(basePath).ToArray());
            var relative = Path.GetRelativePath(Path.GetFullPath(basePath), Path.GetFullPath(result));
            if (Path.IsPathRooted(relative) ||
                relative == ".." ||
                relative.StartsWith(".." + Path.DirectorySeparatorChar) ||
                relative.StartsWith(".." + Path.AltDirectorySeparatorChar))
            {
                throw new VallalinBadRequestException("Invalid settings path");
            }
            return result;
        }

        /// <summary>
        /// Only top-level .cfg files are considered, and requested names that match no file are
        /// ignored without error.
        /// </summary>
        private void DeleteFiles(string hostDirName, HostSettingsKind settingsKind, HashSet<string> fileNames)
        {
            var actionDirName = Path.Combine(
                hostDirName,
                settingsKind.ToString("G"));
            if (Directory.Exists(actionDirName))
            {
                var files = Directory.GetFiles(actionDirName, $"*{SettingsFileExtension}", SearchOption.TopDirectoryOnly);
                foreach (var item in files)
                {
                    // HashSet uses its default ordinal comparer here, so names must match the
                    // listed file names with the same case.
                    if (fileNames.Contains(Path.GetFileName(item)))
                    {
                        System.IO.File.Delete(item);
                    }
                }
            }
        }
    }
}
