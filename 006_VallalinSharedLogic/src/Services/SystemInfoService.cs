/*
 * Reports the installed and available package versions and runs package upgrades on a Linux host,
 * either through apt for the configured package name or through dpkg for an uploaded package file.
 * Both upgrade paths empty a shared log file, save a version-update record through the repository,
 * and hand the install command to the at scheduler from a background task so the request returns
 * at once. The record's InProgress flag and the error lines in the log are the shared state that
 * GetUpdateVersionStatus reads to decide the outcome, after which it deletes the record.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Vallalin.Common;
using Vallalin.Common.ApiModels;
using Vallalin.Common.Exceptions;
using Vallalin.Dal.DB.Entities;
using Vallalin.Common.IO;
using Vallalin.Common.ProcessUtils;
using Vallalin.Common.Types;
using Vallalin.Dal.Repositories.VersionUpdate;
using Vallalin.Common.ServiceInterfaces;
using Vallalin.SharedLogic.AppVersion;
using log4net;

namespace Vallalin.SharedLogic.Services
{
    public class SystemInfoService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(SystemInfoService));

        private readonly IVallalinVersionProvider _vallalinVersionProvider;
        private readonly VersionUpdateRepository _versionUpdateRepository;

        public SystemInfoService(IVallalinVersionProvider vallalinVersionProvider,
                                 VersionUpdateRepository versionUpdateRepository)
        {
            _vallalinVersionProvider = vallalinVersionProvider;
            _versionUpdateRepository = versionUpdateRepository;
        }
        
        public async Task<SystemInfoModel> GetSystemProperties()
        {
            string packageVersion = await _vallalinVersionProvider.GetRawVersion().ConfigureAwait(false);
            packageVersion = packageVersion != "0.0.0.0" ? packageVersion : "<информация о пакете отсутствует>";
            
            string newVersion = _vallalinVersionProvider.GetNewVersion();
            
            return new SystemInfoModel
                   {
                       CurrentVersion = packageVersion,
                       NewVersion = newVersion
                   };
        }

        public async Task UpdateVersion()
        {
            string packageVersion = await _vallalinVersionProvider.GetRawVersion().ConfigureAwait(false);
            string newVersion = _vallalinVersionProvider.GetNewVersion();
            
            // A blank new version makes the call return quietly with no work, and one equal to the
            // installed raw version is rejected as a bad request.
            if (!string.IsNullOrWhiteSpace(newVersion))
            {
                if (newVersion != packageVersion)
                {
                    // Emptying the log first keeps error lines from an earlier run from being read
                    // by GetUpdateVersionStatus for this one.
                    await File.WriteAllTextAsync(UpdatePackageVersionConfig.LogFilePath, string.Empty).ConfigureAwait(false);
                    var versionEntity = await _versionUpdateRepository.Save().ConfigureAwait(false);

                    // bash script can take a while, so return request status and run bash script in backgrount thread
                    _ = Task.Run(async () => 
                                 {
                                     string installCmd = $"sudo apt install -y {UpdatePackageVersionConfig.PackageName} > {UpdatePackageVersionConfig.LogFilePath} 2>&1";
                                     // Piping the command to at queues it as a separate job, so
                                     // Bash.Execute returns once the job is queued, and the
                                     // install output is written to the log file by that job, not
                                     // by this process.
                                     string atCmd = $"echo \"{installCmd}\" | at now";
                                     BashOutput bashOutput = Bash.Execute(atCmd);
                                     // at prints a notice on stderr that commands run under
                                     // /bin/sh, so only stderr that does not start with that
                                     // notice counts as a failure.
                                     if (!string.IsNullOrWhiteSpace(bashOutput.Error) &&
                                         !bashOutput.Error.StartsWith("warning: commands will be executed using /bin/sh", StringComparison.InvariantCultureIgnoreCase))
                                     {
                                         Log.Error($"Error during '{atCmd}' command execution: {bashOutput.Error}");

                                         // The "error:" prefix makes HasError treat this line as a
                                         // failure, and clearing InProgress lets the status check
                                         // report it instead of answering that the update is still
                                         // running.
                                         await File.AppendAllLinesAsync(UpdatePackageVersionConfig.LogFilePath, new[] { $"error: {bashOutput.Error}" });
                                         
                                         versionEntity.InProgress = false;
                                         await _versionUpdateRepository.Update(versionEntity).ConfigureAwait(false);
                                     }
                                 });
                }
                else
                {
                    throw new VallalinBadRequestException("no new version available");
                }
            }
        }

        public bool HasUpdateVersionLog()
        {
            return File.Exists(UpdatePackageVersionConfig.LogFilePath);
        }
        
        public async Task<VallalinFile> GetUpdateVersionLog()
        {
            string filePath = UpdatePackageVersionConfig.LogFilePath;
            string fileName = Path.GetFileName(filePath);
            byte[] fileContent = await File.ReadAllBytesAsync(filePath);

            var logFile = new VallalinFile(fileName, fileContent, "text/plain");

            return logFile;
        }

        public async Task UploadAndInstall(Stream inputStream, string fileName)
        {
            // Only the last path segment is kept and every character outside letters, digits and .
            // _ + ~ - becomes an underscore, so "my pkg(1).deb" is stored as "my_pkg_1_.deb"
            // inside DpkgDir.
            fileName = Regex.Replace(Path.GetFileName(fileName), @"[^A-Za-z0-9._+~-]", "_");
            string filePath = Path.Combine(UpdatePackageVersionConfig.DpkgDir, fileName);

            DirectoryEx.CreateIfNotExists(UpdatePackageVersionConfig.DpkgDir);

            await using (FileStream stream = File.Create(filePath))
            {
                await inputStream.CopyToAsync(stream).ConfigureAwait(false);
            }

            // dpkg receives a full path, so the queued command does not depend on the directory it
            // is run from.
            var absoluteFilePath = Path.IsPathRooted(filePath) ? filePath : Path.GetFullPath(filePath);
            await File.WriteAllTextAsync(UpdatePackageVersionConfig.LogFilePath, string.Empty).ConfigureAwait(false);
            var versionEntity = await _versionUpdateRepository.Save().ConfigureAwait(false);
            
            // bash script can take a while, so return request status and run bash script in background thread
            _ = Task.Run(async () => 
                         {
                             string installCmd = $"sudo dpkg -i {absoluteFilePath} > {UpdatePackageVersionConfig.LogFilePath} 2>&1";
                             string atCmd = $"echo \"{installCmd}\" | at now";
                             BashOutput bashOutput = Bash.Execute(atCmd);
                             if (!string.IsNullOrWhiteSpace(bashOutput.Error) &&
                                 !bashOutput.Error.StartsWith("warning: commands will be executed using /bin/sh", StringComparison.InvariantCultureIgnoreCase))
                             {
                                 Log.Error($"Error during '{atCmd}' command execution: {bashOutput.Error}");

                                 await File.AppendAllLinesAsync(UpdatePackageVersionConfig.LogFilePath, new[] { $"error: {bashOutput.Error}" });

                                 versionEntity.InProgress = false;
                                 await _versionUpdateRepository.Update(versionEntity).ConfigureAwait(false);
                             }
                         });
        }

        /// <summary>
        /// Meant for polling. While the record is in progress and the log has no error it throws a
        /// bad request. Once an outcome is known it returns it and deletes the record, so the next
        /// call throws not found.
        /// </summary>
        public async Task<bool> GetUpdateVersionStatus()
        {
            var prevVersion = await _versionUpdateRepository.Get().ConfigureAwait(false);
            if (prevVersion != null)
            {
                if (!prevVersion.InProgress)
                {
                    // With the update finished, success means no error line in the log. The log
                    // file has to exist here, or reading it throws.
                    var logFileLines = await File.ReadAllLinesAsync(UpdatePackageVersionConfig.LogFilePath).ConfigureAwait(false);
                    var result = !HasError(logFileLines);
                    await _versionUpdateRepository.Delete().ConfigureAwait(false);
                    return result;
                }
                else
                {
                    var logFileLines = await File.ReadAllLinesAsync(UpdatePackageVersionConfig.LogFilePath).ConfigureAwait(false);
                    // An error line already in the log ends an update that is still marked in
                    // progress as failed.
                    if (HasError(logFileLines))
                    {
                        await _versionUpdateRepository.Delete().ConfigureAwait(false);
                        return false;
                    }
                    else
                    {
                        throw new VallalinBadRequestException("version update is in progress");
                    }
                }
            }
            else
            {
                throw new VallalinNotFoundException("version update status not found");
            }
        }

        /// <summary>
        /// Does a case-insensitive prefix test on each line for "E:" as printed by apt, "dpkg:
        /// error", and "error", which also matches the lines appended on a scheduling failure. The
        /// first match stops the scan, and an empty log gives false.
        /// </summary>
        private bool HasError(string[] logFileLines)
        {
            var hasError = false;

            foreach (var line in logFileLines)
            {
                var lineLower = line.ToLowerInvariant();
                if (lineLower.StartsWith("e:") || lineLower.StartsWith("dpkg: error") || lineLower.StartsWith("error"))
                {
                    hasError = true;
                    break;
                }
            }

            return hasError;
        }
    }
}
