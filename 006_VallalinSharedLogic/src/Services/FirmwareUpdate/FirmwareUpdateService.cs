/*
 * Takes encrypted firmware packages, checks them, and runs firmware updates on hosts, either on
 * request or from a schedule. An upload is written to a temporary directory named by a new GUID
 * and decrypted in place. It is then unzipped and its encrypted manifest is checked against the
 * model, the profiles, the system version and, if given, the host; that GUID becomes the token for
 * starting the update. A run moves the host to Firmware status and records a task with Unknown
 * status. It then executes the manifest's command, parses the output and runs the follow-up checks
 * (GUID polling, optional reboot, checking rules, profile detection). At the end it updates the
 * task status and puts the host back to Active or into service mode. While a host's latest task is
 * Unknown, new uploads and runs for that host are refused. Each run writes its log lines into a
 * result directory named by a timestamp.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Common;
using Vallalin.Common.ApiModels;
using Vallalin.Common.ApiModels.Host;
using Vallalin.Common.ApiModels.UpdateFirmware;
using Vallalin.Common.Cryptography;
using Vallalin.Common.Enums;
using Vallalin.Common.Exceptions;
using Vallalin.Common.Extensions;
using Vallalin.Common.FirmwareUpdate;
using Vallalin.Common.FirmwareUpdate.Manifest;
using Vallalin.Common.IO;
using Vallalin.Common.ProcessUtils;
using Vallalin.Common.Profile;
using Vallalin.Common.Services.Config;
using Vallalin.Common.Shell;
using Vallalin.Common.Stubs;
using Vallalin.Common.Types;
using Vallalin.Common.Utils;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Extensions;
using Vallalin.Dal.Repositories.HostConfiguration;
using Vallalin.Dal.Repositories.HostEvent;
using Vallalin.Dal.Repositories.IdMap;
using Vallalin.Dal.TextTemplates.HostEvents;
using Vallalin.Inventory;
using Vallalin.Inventory.ApiValues;
using Vallalin.Inventory.Data;
using Vallalin.Inventory.DeviceModels;
using Vallalin.Common.ServiceInterfaces;
using Vallalin.SharedLogic.AppVersion;
using Vallalin.SharedLogic.Extensions;
using Vallalin.SharedLogic.FirmwareUpdate;
using Vallalin.SharedLogic.HostValidation;
using Vallalin.SharedLogic.Polling;
using Vallalin.SharedLogic.Polling.Power;
using Vallalin.SharedLogic.Schedule;
using Vallalin.SharedLogic.Schedule.ScheduledAction;
using Vallalin.SharedLogic.Schedule.Services;
using Vallalin.SharedLogic.Services.HostNotification;
using Vallalin.SharedLogic.Services.SubscriptionNotification;
using Vallalin.SharedLogic.Types;
using log4net;
using Newtonsoft.Json;

namespace Vallalin.SharedLogic.Services.FirmwareUpdate
{
    /// <summary>
    /// Keeps no per-update state in fields. Everything about one run travels through the token, the
    /// temporary package directory, the timestamped result directory and the task records.
    /// </summary>
    class FirmwareUpdateService : IFirmwareUpdateService
    {
        /// <summary>
        /// Written into the extracted package directory only when checks pass, and holds the
        /// uploaded file name. Every task record reads it back with ReadAllTextAsync, so starting
        /// from a directory without this file throws.
        /// </summary>
        const string ORIGINAL_FILE_NAME = "originalFileName.txt";

        /// <summary>
        /// Builds run timestamps as day.month.year then hour-minute-second. It uses hyphens instead
        /// of colons so the string can name a directory, and is formatted with the invariant
        /// culture.
        /// </summary>
        const string DATE_TIME_DIR_TEMPLATE = "dd.MM.yyyy HH-mm-ss";

        /// <summary>
        /// Collaborators are assigned once in the constructor and never replaced.
        /// </summary>
        readonly HostService _hostService;
        readonly HostEventRepository _hostEventRepository;
        readonly HostEventMessageBuilder _hostEventMessageBuilder;
        readonly SubscriptionRedisNotificationService _subscriptionRedisNotificationService;
        readonly FirmwareUpdateTaskService _firmwareUpdateTaskService;
        readonly IShellRunnerEx _shellRunner;
        readonly ProfileJsonDatabaseService _profileService;
        readonly DeviceModelDataCollector _deviceModelDataCollector;
        readonly IHostValidationService _hostValidationService;
        readonly HostInfoFactory _hostInfoFactory;
        readonly ScheduleEventService _scheduleEventService;
        readonly HostRedisNotificationService _hostRedisNotificationService;
        readonly CacheInvalidationInitiatorService _cacheInvalidationInitiatorService;
        readonly ConfigService _configService;
        readonly IIdMapRepository _idMapRepository;
        readonly IHostConfigurationRepository _hostConfigurationRepository;
        readonly AttachmentService _attachmentService;

        readonly IVallalinVersionProvider _versionProvider;
        readonly IEncryptor _encryptor;

        /// <summary>
        /// One logger shared by the instance, used for exceptions swallowed during uploads and
        /// runs.
        /// </summary>
        readonly ILog _log = LogManager.GetLogger(typeof(FirmwareUpdateService));

        /// <summary>
        /// Only stores the injected services; no work or checks happen here.
        /// </summary>
        public FirmwareUpdateService(HostService hostService,
            HostEventRepository hostEventRepository,
            HostEventMessageBuilder hostEventMessageBuilder,
            SubscriptionRedisNotificationService subscriptionRedisNotificationService,
            FirmwareUpdateTaskService firmwareUpdateTaskService,
            IShellRunnerEx shellRunner,
            ProfileJsonDatabaseService profileService,
            DeviceModelDataCollector deviceModelDataCollector,
            IHostValidationService hostValidationService,
            HostInfoFactory hostInfoFactory,
            ScheduleEventService scheduleEventService,
            HostRedisNotificationService hostRedisNotificationService,
            CacheInvalidationInitiatorService cacheInvalidationInitiatorService,
            ConfigService configService,
            IIdMapRepository idMapRepository,
            IHostConfigurationRepository hostConfigurationRepository,
            AttachmentService attachmentService,
            IVallalinVersionProvider versionProvider,
            IEncryptor encryptor)
        {
            _hostService = hostService;
            _hostEventRepository = hostEventRepository;
            _hostEventMessageBuilder = hostEventMessageBuilder;
            _subscriptionRedisNotificationService = subscriptionRedisNotificationService;
            _firmwareUpdateTaskService = firmwareUpdateTaskService;
            _shellRunner = shellRunner;
            _profileService = profileService;
            _deviceModelDataCollector = deviceModelDataCollector;
            _hostValidationService = hostValidationService;
            _hostInfoFactory = hostInfoFactory;
            _scheduleEventService = scheduleEventService;
            _hostRedisNotificationService = hostRedisNotificationService;
            _cacheInvalidationInitiatorService = cacheInvalidationInitiatorService;
            _configService = configService;
            _idMapRepository = idMapRepository;
            _hostConfigurationRepository = hostConfigurationRepository;
            _attachmentService = attachmentService;
            _versionProvider = versionProvider;
            _encryptor = encryptor;
        }

        /// <summary>
        /// Returns null when the host has no task record. An Unknown status in the result is what
        /// callers treat as an update still in progress.
        /// </summary>
        public async Task<LastFirmwareUpdateResult> GetLastFirmwareUpdate(int hostId)
        {
            // The task service picks which record counts as the last one; this method only
            // reshapes it.
            var entity = await _firmwareUpdateTaskService.GetLastFirmwareUpdate(hostId).ConfigureAwait(false);
            LastFirmwareUpdateResult result = null;

            if (entity != null)
            {
                // UploadedFile uses a nested initializer without new, so it sets properties on the
                // instance LastFirmwareUpdateResult already holds; that property must be non-null
                // after construction.
                result = new LastFirmwareUpdateResult
                {
                    Status = entity.GetStatus(),
                    CreateDateUtc = entity.CreateDateUtc,
                    UploadedFile =
                    {
                        CreatedDate = entity.FirmwareUpdateCreatedDate,
                        Description = entity.FirmwareUpdateDescription,
                        Version = entity.FirmwareUpdateVersion,
                        FileName = entity.FirmwareUpdateFileName
                    }
                };
            }

            return result;
        }

        /// <summary>
        /// Packs the host's whole firmware update directory into one zip for download. Returns
        /// null, not an empty archive, when that directory does not exist.
        /// </summary>
        public async Task<VallalinFile> GetAllFirmwareUpdates(int hostId)
        {
            VallalinFile result = null;
            var firmwareUpdateDir = FirmwareUpdateRepository.GetFirmwareUpdateDirName(hostId);

            if (Directory.Exists(firmwareUpdateDir))
            {
                string tempDir = null;
                try
                {
                    // The archive is built in its own GUID directory under the shared firmware
                    // folder, outside the directory being zipped, so the file being written is not
                    // one of its own inputs.
                    tempDir = Path.Combine(FirmwareUpdateRepository.FirmwareUpdateFolder, Guid.NewGuid().ToString());
                    Directory.CreateDirectory(tempDir);
                    var fileName = Guid.NewGuid() + ".zip";
                    var filePath = Path.Combine(tempDir, fileName);

                    ZipFile.CreateFromDirectory(firmwareUpdateDir, filePath);

                    var downloadFileName = $"firmware_update_{hostId}.zip";
                    // The whole archive is read into memory before the finally block deletes the
                    // temporary directory, so the returned bytes outlive the file.
                    var fileAsBytes = await File.ReadAllBytesAsync(filePath).ConfigureAwait(false);

                    result = new VallalinFile(downloadFileName, fileAsBytes, "application/zip");
                }
                finally
                {
                    // tempDir stays null only if building the path itself threw; in every other
                    // case the temporary directory is removed, whether zipping worked or not.
                    if (!string.IsNullOrEmpty(tempDir))
                    {
                        DirectoryEx.DeleteIfExists(tempDir, true);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Without a hostId the package goes to the schedule location and host-specific checks are
        /// skipped. On success the GUID directory name is returned as Token; on any failure that
        /// directory is removed.
        /// </summary>
        public async Task<FileUploadAndValidationResult> UploadAndValidate(
            Stream inputFileStream, string fileName, int? hostId = null)
        {
            // Same in-progress guard as UpdateFirmware. It throws before anything touches the
            // disk, so this exception, unlike later ones, reaches the caller.
            if (hostId != null)
            {
                var lastFirmwareUpdate = await GetLastFirmwareUpdate(hostId.Value).ConfigureAwait(false);

                if (lastFirmwareUpdate != null && lastFirmwareUpdate.Status == FirmwareUpdateStatus.Unknown)
                {
                    throw new VallalinBadRequestException("Firmware update is not finished yet");
                }
            }

            // This GUID is both the directory name and the token. TryGetHostIdByToken later finds
            // the package by searching for a directory with exactly this name.
            var tempDirName = Guid.NewGuid().ToString();
            var result = new FileUploadAndValidationResult();
            // Host uploads go under a per-host temporary path and schedule uploads under a shared
            // one. PrepareCommand and UpdateFirmwareFromSchedule pick between the same two paths.
            var firmwareUpdateTmpDirName = hostId.HasValue ? FirmwareUpdateRepository.GetFirmwareUpdateTmpDirName(hostId.Value, tempDirName) : FirmwareUpdateRepository.GetFirmwareUpdateTmpDirNameForSchedule(tempDirName);
            string filePath = null;
            try
            {
                Directory.CreateDirectory(firmwareUpdateTmpDirName);

                // Keeps the file inside the temporary directory. The base gets exactly one
                // trailing separator and the resolved target must start with it. For example, base
                // "/a/b/" with name "../x" resolves to "/a/x" and is rejected. The trailing
                // separator also stops a sibling such as "/a/bc/x" from passing as inside "/a/b".
                var baseDirPath = Path.GetFullPath(firmwareUpdateTmpDirName).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var targetFilePath = Path.GetFullPath(Path.Combine(baseDirPath, fileName));
                if (!targetFilePath.StartsWith(baseDirPath, StringComparison.Ordinal))
                {
                    throw new VallalinBadRequestException("Invalid file name");
                }

                filePath = targetFilePath;

                // The target stream is disposed at the end of this block, before the same path is
                // read back below.
                await using (var targetFileStream = File.Create(filePath))
                {
                    await inputFileStream.CopyToAsync(targetFileStream).ConfigureAwait(false);
                }

                // The uploaded file is encrypted as a whole. It is read fully, decrypted, and
                // written back over the same name, so the unzip step sees plain zip bytes.
                var encryptedFileAsBytes = await File.ReadAllBytesAsync(filePath).ConfigureAwait(false);
                var fileAsBytes = _encryptor.Decrypt(encryptedFileAsBytes);
                await File.WriteAllBytesAsync(filePath, fileAsBytes).ConfigureAwait(false);

                // Fills everything except Token; Token is set here only when the result checks as
                // valid.
                await ParseUploadedFileAndFillResultExceptToken(filePath, result, hostId).ConfigureAwait(false);

                if (result.IsValid())
                {
                    result.Token = tempDirName;
                }
                else
                {
                    DirectoryEx.DeleteIfExists(firmwareUpdateTmpDirName, true);
                }
            }
            catch (Exception e)
            {
                _log.Error(e);
                result.Error = "Ошибка в процессе загрузки/валидации файла";
                DirectoryEx.DeleteIfExists(firmwareUpdateTmpDirName, true);
            }
            finally
            {
                // Schedule uploads drop the uploaded archive after it is unzipped, even on
                // success, keeping only the extracted contents. Host uploads keep the archive next
                // to them.
                if (!string.IsNullOrEmpty(filePath) && !hostId.HasValue)
                {
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                }
            }


            return result;
        }

        /// <summary>
        /// Starts a manual update and returns before it ends. The host id comes from the token's
        /// directory. The method checks that no update is running and that collector status is Ok,
        /// moves the host to Firmware, records an Unknown task, and then does the actual work on a
        /// background task.
        /// </summary>
        public async Task UpdateFirmware(string token)
        {
            // Stays 0 when the token is not found, so the cleanup in the outer catch then targets
            // the path built for host 0.
            var hostId = 0;
            try
            {
                // Finds the package directory by searching for the token and reads the host id
                // from the name of its parent directory.
                if (TryGetHostIdByToken(token, out hostId))
                {
                    var lastFirmwareUpdate = await GetLastFirmwareUpdate(hostId).ConfigureAwait(false);
                    if (lastFirmwareUpdate != null && lastFirmwareUpdate.Status == FirmwareUpdateStatus.Unknown)
                    {
                        throw new VallalinBadRequestException("Firmware update is not finished yet");
                    }

                    var host = await _hostService.GetHostById(hostId).ConfigureAwait(false);

                    var currentDeviceModeState = await _hostService.GetCollectorStatus(host).ConfigureAwait(false);
                    // Case-insensitive parse of the collector's status text. A string that names
                    // no HostStatus throws, which lands in the outer catch and removes the
                    // package.
                    var hostStatus = Enum.Parse<HostStatus>(currentDeviceModeState.Status, true);
                    if (hostStatus != HostStatus.Ok)
                    {
                        throw new ApplicationException("Устройство должно быть в статусе Ok");
                    }
                    // The manifest and the original file name marker are both read from the host's
                    // token directory written by UploadAndValidate.
                    var updateTmpDir =
                        FirmwareUpdateRepository.GetFirmwareUpdateTmpDirName(host.Id, token);
                    var manifestFile = "manifest.bin";
                    var manifest = await LoadManifest(Path.Combine(updateTmpDir, manifestFile)).ConfigureAwait(false);

                    // Local time names this run's result directory. The same string is passed to
                    // every logger call and stored with the task record so the logs can be found
                    // again.
                    var timestamp = DateTime.Now.ToString(DATE_TIME_DIR_TEMPLATE, CultureInfo.InvariantCulture);

                    HostStatus prevState;
                    try
                    {
                        // Returns the host state from before the switch; prevState is declared
                        // outside the try because the background task's finally needs it.
                        prevState = await PrepareHostForFirmwareUpdate(host, null, manifest)
                            .ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        _log.Error(e);
                        var firmwareUpdateResultDirName = FirmwareUpdateRepository.GetFirmwareUpdateResultDirName(host.Id, timestamp);
                        await FirmwareUpdateResultLogger.LogResult(
                            firmwareUpdateResultDirName,
                            $"Не удалось запустить обновление. Не удалось перевести устройство в статус 'Обновление FW'.").ConfigureAwait(false);
                        await FirmwareUpdateResultLogger.LogResult(
                            firmwareUpdateResultDirName,
                            "Результат обновления: Завершено с неудачей").ConfigureAwait(false);

                        var hostShort = _hostEventMessageBuilder.BuildHostFailedToMoveToFwUpdateShortMessage();
                        var hostFull = _hostEventMessageBuilder.BuildHostFailedToMoveToFwUpdateFullMessage();

                        await CreateHostEvent(host, hostShort, hostFull).ConfigureAwait(false);

                        await _firmwareUpdateTaskService.Create(
                            host.Id,
                            token,
                            manifest.CreatedDate,
                            manifest.FirmwareDescription,
                            manifest.FirmwareVersion,
                            await File.ReadAllTextAsync(Path.Combine(updateTmpDir, ORIGINAL_FILE_NAME)).ConfigureAwait(false),
                            timestamp,
                            FirmwareUpdateStatus.Fail).ConfigureAwait(false);

                        return;
                    }

                    // The Unknown record is written before the background work starts. From here
                    // on it blocks further uploads and runs for this host until RunFirmwareUpdate
                    // sets its final status.
                    await _firmwareUpdateTaskService.Create(
                        host.Id,
                        token,
                        manifest.CreatedDate,
                        manifest.FirmwareDescription,
                        manifest.FirmwareVersion,
                        await File.ReadAllTextAsync(Path.Combine(updateTmpDir, ORIGINAL_FILE_NAME)).ConfigureAwait(false),
                        timestamp,
                        FirmwareUpdateStatus.Unknown).ConfigureAwait(false);

                    // Fire-and-forget: the caller's task completes as soon as this is queued. All
                    // exceptions inside are caught here and never reach the caller.
                    _ = Task.Run(async () =>
                    {
                        var fwUpdateStatus = FirmwareUpdateStatus.Unknown;

                        try
                        {
                            // Profile and connection details are looked up inside the background
                            // task, so failures there are counted as an update failure, not a
                            // request error.
                            var profile = await _profileService.TryFindProfile(host.Model.Id, host.ProfileId, true).ConfigureAwait(false);
                            var hostInfo = _hostInfoFactory.Create(host, _configService.IpmiToolPath);
                            var result = await RunFirmwareUpdate(host, manifest, token, timestamp, null, hostInfo, profile).ConfigureAwait(false);
                            fwUpdateStatus = result.Status;
                        }
                        catch (Exception e)
                        {
                            _log.Error(e);
                            // Any exception counts as a failed update, which sends the host to
                            // service mode in the finally block below.
                            fwUpdateStatus = FirmwareUpdateStatus.Fail;
                        }
                        finally
                        {
                            // Runs on every path, success or failure: it puts the host back to
                            // Active or service mode and then deletes the package directory, so a
                            // token can start at most one run.
                            await MoveHostToPrevState(host, prevState, fwUpdateStatus, manifest).ConfigureAwait(false);
                            DirectoryEx.DeleteIfExists(FirmwareUpdateRepository.GetFirmwareUpdateTmpDirName(hostId, token), true);
                        }
                    });
                }
                else
                {
                    throw new VallalinNotFoundException("Update not found");
                }
            }
            catch (Exception)
            {
                DirectoryEx.DeleteIfExists(FirmwareUpdateRepository.GetFirmwareUpdateTmpDirName(hostId, token), true);
                throw;
            }
        }

        /// <summary>
        /// Scheduled update, awaited to the end. Checks run in this order: no update running,
        /// collector status Ok, power on, switch to Firmware. Each failure writes two log lines,
        /// attaches the result log, records a Fail task and reports a schedule error status. The
        /// shared package directory is never deleted here.
        /// </summary>
        public async Task<ScheduledActionResult> UpdateFirmwareFromSchedule(ScheduleEntity schedule, HostEntity host)
        {
            var result = new ScheduledActionResult();
            // Named like the manual path so each scheduled host gets its own result directory for
            // this run.
            var timestamp = DateTime.Now.ToString(DATE_TIME_DIR_TEMPLATE, CultureInfo.InvariantCulture);

            var lastFirmwareUpdate = await GetLastFirmwareUpdate(host.Id).ConfigureAwait(false);

            // FirmwareUpdateRef is the token returned by a host-less UploadAndValidate, so the
            // package sits in the shared schedule location.
            var updateTmpDir = FirmwareUpdateRepository.GetFirmwareUpdateTmpDirNameForSchedule(schedule.FirmwareUpdateRef);

            var manifestFile = "manifest.bin";
            var manifest = await LoadManifest(Path.Combine(updateTmpDir, manifestFile)).ConfigureAwait(false);

            // Filled before any check so that every outcome, including early failures, reports
            // which firmware version and type were attempted.
            result.CustomData["firmwareVersion"] = manifest.FirmwareVersion;
            result.CustomData["fwType"] = manifest.FwType;
            var firmwareUpdateResultDirName = FirmwareUpdateRepository.GetFirmwareUpdateResultDirName(host.Id, timestamp);
            // Unlike UpdateFirmware, an update already running is reported through the result and
            // not thrown, and it still leaves a Fail task record.
            if (lastFirmwareUpdate != null && lastFirmwareUpdate.Status == FirmwareUpdateStatus.Unknown)
            {
                result.ErrorStatus = ScheduleStatus.Failed;
                result.ErrorResult = ScheduleExecutionResult.FirmwareUpdateIsInProgress;
                await FirmwareUpdateResultLogger.LogResult(
                    firmwareUpdateResultDirName,
                    $"Не удалось запустить обновление. Другое обновление уже запущено и в процессе.").ConfigureAwait(false);
                await FirmwareUpdateResultLogger.LogResult(
                    firmwareUpdateResultDirName,
                    "Результат обновления: Завершено с неудачей").ConfigureAwait(false);
                // The attachment is built from this run's result directory, so it is created only
                // after the failure lines are logged.
                result.AttachmentId = await AttachmentCreator.CreateAttachment(_attachmentService, host, timestamp).ConfigureAwait(false);

                await _firmwareUpdateTaskService.Create(
                    host.Id,
                    schedule.FirmwareUpdateRef,
                    manifest.CreatedDate,
                    manifest.FirmwareDescription,
                    manifest.FirmwareVersion,
                    await File.ReadAllTextAsync(Path.Combine(updateTmpDir, ORIGINAL_FILE_NAME)).ConfigureAwait(false),
                    timestamp,
                    FirmwareUpdateStatus.Fail).ConfigureAwait(false);

                return result;
            }

            // The collector status must be Ok before power is even checked; any other status goes
            // to the HostStatusIsNotOk branch at the end.
            var currentDeviceModeState = await _hostService.GetCollectorStatus(host).ConfigureAwait(false);
            var hostStatus = Enum.Parse<HostStatus>(currentDeviceModeState.Status, true);
            if (hostStatus == HostStatus.Ok)
            {
                var hostInfo = _hostInfoFactory.Create(host, _configService.IpmiToolPath);
                var profile = await _profileService.TryFindProfile(host.Model.Id, host.ProfileId, true).ConfigureAwait(false);
                try
                {
                    // Item1 is read as the host being powered on; false leads to the HostPowerOff
                    // branch.
                    var powerStatus = await PowerStatusChecker.Check(hostInfo, profile, null, _deviceModelDataCollector).ConfigureAwait(false);
                    if (powerStatus.Item1)
                    {
                        HostStatus prevState;
                        try
                        {
                            // A failure here is reported as FailToSetFwUpdate with a Fail task
                            // record and no later step runs. No host event is written, unlike the
                            // manual path.
                            prevState = await PrepareHostForFirmwareUpdate(host, schedule, manifest).ConfigureAwait(false);
                        }
                        catch (Exception e)
                        {
                            _log.Error(e);
                            result.ErrorStatus = ScheduleStatus.Failed;
                            result.ErrorResult = ScheduleExecutionResult.FailToSetFwUpdate;
                            await FirmwareUpdateResultLogger.LogResult(
                                firmwareUpdateResultDirName,
                                $"Не удалось запустить обновление. Не удалось перевести устройство в статус 'Обновление FW'.").ConfigureAwait(false);
                            await FirmwareUpdateResultLogger.LogResult(
                                firmwareUpdateResultDirName,
                                "Результат обновления: Завершено с неудачей").ConfigureAwait(false);

                            result.AttachmentId = await AttachmentCreator.CreateAttachment(_attachmentService, host, timestamp).ConfigureAwait(false);

                            await _firmwareUpdateTaskService.Create(
                                host.Id,
                                schedule.FirmwareUpdateRef,
                                manifest.CreatedDate,
                                manifest.FirmwareDescription,
                                manifest.FirmwareVersion,
                                await File.ReadAllTextAsync(Path.Combine(updateTmpDir, ORIGINAL_FILE_NAME)).ConfigureAwait(false),
                                timestamp,
                                FirmwareUpdateStatus.Fail).ConfigureAwait(false);
                            return result;
                        }

                        // The Unknown record that blocks other runs for this host is written only
                        // after the switch to Firmware has worked.
                        await _firmwareUpdateTaskService.Create(
                            host.Id,
                            schedule.FirmwareUpdateRef,
                            manifest.CreatedDate,
                            manifest.FirmwareDescription,
                            manifest.FirmwareVersion,
                            await File.ReadAllTextAsync(Path.Combine(updateTmpDir, ORIGINAL_FILE_NAME)).ConfigureAwait(false),
                            timestamp,
                            FirmwareUpdateStatus.Unknown).ConfigureAwait(false);

                        // Starts as Unknown so that, if something throws before a status is
                        // returned, the finally block still treats the run as unsuccessful.
                        var fwUpdateStatus = FirmwareUpdateStatus.Unknown;
                        try
                        {
                            var updateResult = await RunFirmwareUpdate(host, manifest, schedule.FirmwareUpdateRef, timestamp, schedule, hostInfo, profile).ConfigureAwait(false);
                            fwUpdateStatus = updateResult.Status;
                            if (updateResult.Status == FirmwareUpdateStatus.Fail)
                            {
                                result.ErrorStatus = ScheduleStatus.Failed;
                                // A Fail returned by RunFirmwareUpdate carries a check error,
                                // which is turned into the matching schedule result code.
                                result.ErrorResult = GetScheduleExecutionResult(updateResult.ErrorResult);
                            }
                            // The attachment is made only when RunFirmwareUpdate returns. When it
                            // throws, the schedule result has no attachment.
                            result.AttachmentId = await AttachmentCreator.CreateAttachment(_attachmentService, host, timestamp).ConfigureAwait(false);
                        }
                        catch (Exception e)
                        {
                            _log.Error(e);
                            fwUpdateStatus = FirmwareUpdateStatus.Fail;
                            result.ErrorStatus = ScheduleStatus.Failed;
                            result.ErrorResult = ScheduleExecutionResult.ActionExecutionUnknownError;
                        }
                        finally
                        {
                            // Returns the host to Active only for Success. Fail and Unknown put it
                            // into service mode.
                            await MoveHostToPrevState(host, prevState, fwUpdateStatus, manifest)
                                .ConfigureAwait(false);
                        }
                    }
                    else
                    {
                        // Host is off: no status change and no task beyond the Fail record, since
                        // the update never started.
                        result.ErrorStatus = ScheduleStatus.Failed;
                        result.ErrorResult = ScheduleExecutionResult.HostPowerOff;
                        await FirmwareUpdateResultLogger.LogResult(
                            firmwareUpdateResultDirName,
                            $"Не удалось запустить обновление. Оборудование не готово к обновлению в автоматическом режиме. Статус питания оборудования POWER_OFF.").ConfigureAwait(false);
                        await FirmwareUpdateResultLogger.LogResult(
                            firmwareUpdateResultDirName,
                            "Результат обновления: Завершено с неудачей").ConfigureAwait(false);
                        result.AttachmentId = await AttachmentCreator.CreateAttachment(_attachmentService, host, timestamp).ConfigureAwait(false);

                        await _firmwareUpdateTaskService.Create(
                            host.Id,
                            schedule.FirmwareUpdateRef,
                            manifest.CreatedDate,
                            manifest.FirmwareDescription,
                            manifest.FirmwareVersion,
                            await File.ReadAllTextAsync(Path.Combine(updateTmpDir, ORIGINAL_FILE_NAME)).ConfigureAwait(false),
                            timestamp,
                            FirmwareUpdateStatus.Fail).ConfigureAwait(false);
                    }
                }
                finally
                {
                    // Clears the collector cache for this host in every branch after the power
                    // check, including when the update throws.
                    _deviceModelDataCollector.ClearCacheForHost(hostInfo.Hostname);
                }
            }
            else
            {
                result.ErrorStatus = ScheduleStatus.Failed;
                result.ErrorResult = ScheduleExecutionResult.HostStatusIsNotOk;
                await FirmwareUpdateResultLogger.LogResult(
                    firmwareUpdateResultDirName,
                    $"Не удалось запустить обновление. Оборудование не готово к обновлению в автоматическом режиме. Статус оборудования {hostStatus}.").ConfigureAwait(false);
                await FirmwareUpdateResultLogger.LogResult(
                    firmwareUpdateResultDirName,
                    "Результат обновления: Завершено с неудачей").ConfigureAwait(false);
                result.AttachmentId = await AttachmentCreator.CreateAttachment(_attachmentService, host, timestamp).ConfigureAwait(false);

                await _firmwareUpdateTaskService.Create(
                    host.Id,
                    schedule.FirmwareUpdateRef,
                    manifest.CreatedDate,
                    manifest.FirmwareDescription,
                    manifest.FirmwareVersion,
                    await File.ReadAllTextAsync(Path.Combine(updateTmpDir, ORIGINAL_FILE_NAME)).ConfigureAwait(false),
                    timestamp,
                    FirmwareUpdateStatus.Fail).ConfigureAwait(false);
            }

            return result;
        }

        /// <summary>
        /// Maps a post-update check error to a schedule result code. Null, which should not come
        /// with a Fail, is logged and reported as an unknown error, the same as any value the
        /// switch does not list.
        /// </summary>
        ScheduleExecutionResult GetScheduleExecutionResult(FirmwareUpdateCheckError? error)
        {
            if (error == null)
            {
                _log.Error("Empty error by FirmwareUpdateState=Fail");
                return ScheduleExecutionResult.ActionExecutionUnknownError;
            }

            switch (error.Value)
            {
                case FirmwareUpdateCheckError.FwCheckRule:
                    return ScheduleExecutionResult.FwCheckingRuleFailed;
                case FirmwareUpdateCheckError.Reboot:
                    return ScheduleExecutionResult.RebootActionIsNotFound;
                case FirmwareUpdateCheckError.GuidCheckAfterFwUpdate:
                    return ScheduleExecutionResult.GuidCheckFailedAfterFwUpdate;
                case FirmwareUpdateCheckError.GuidCheckAfterReboot:
                    return ScheduleExecutionResult.GuidCheckFailedAfterReboot;
                case FirmwareUpdateCheckError.FwUpdate:
                    return ScheduleExecutionResult.FirmwareUpdateFailed;
            }
            return ScheduleExecutionResult.ActionExecutionUnknownError;
        }

        /// <summary>
        /// Reads back an already uploaded schedule package by its reference without checking it
        /// again. It throws NotFound when the manifest is missing.
        /// </summary>
        public async Task<FileUploadAndValidationResult> GetFirmwareUpdateInfoByReference(string firmwareUpdateRef)
        {
            var result = new FileUploadAndValidationResult();
            var directory = FirmwareUpdateRepository.GetFirmwareUpdateTmpDirNameForSchedule(firmwareUpdateRef);
            var manifestFile = "manifest.bin";
            var manifestFilePath = Path.Combine(directory, manifestFile);

            if (File.Exists(manifestFilePath))
            {
                var manifest = await LoadManifest(manifestFilePath).ConfigureAwait(false);

                result.UploadedFile.CreatedDate = manifest.CreatedDate;
                result.UploadedFile.Description = manifest.FirmwareDescription;
                result.UploadedFile.FileName = manifest.FirmwareFile;
                result.UploadedFile.Version = manifest.FirmwareVersion;
                result.DegreeOfParallelism = manifest.DegreeOfParallelism;

                // Model and profile ids and the Token are filled only when the model name maps to
                // an id. Otherwise the result comes back with manifest details but no Token.
                var modelIdMap = await _idMapRepository.GetAsync(manifest.ModelName).ConfigureAwait(false);
                if (modelIdMap != null)
                {
                    result.ModelId = (int)modelIdMap.NumericId;
                    foreach (var profileName in manifest.ProfileNames)
                    {
                        // Profiles whose names have no id mapping are skipped silently here, while
                        // the upload checks stop at the first one.
                        var profileIdMap = await _idMapRepository.GetAsync(ProfileInfoExtensions.GetProfileGlobalUniqueId(manifest.ModelName, profileName)).ConfigureAwait(false);
                        if (profileIdMap != null)
                        {
                            result.ProfileIds.Add((int)profileIdMap.NumericId);
                        }
                    }
                    result.Token = firmwareUpdateRef;
                }
            }
            else
            {
                throw new VallalinNotFoundException("Information not found using the following reference: " + firmwareUpdateRef);
            }

            return result;
        }

        /// <summary>
        /// Checks run as a chain, each only if the last passed: .dzpkg extension, unzip, manifest
        /// present and readable, model name present and mapped, every profile mapped, version text
        /// valid, system version high enough, and then the host checks. Only Error,
        /// MissingModelName or MissingProfileNames is set to report a problem.
        /// </summary>
        async Task ParseUploadedFileAndFillResultExceptToken(string filePath, FileUploadAndValidationResult result, int? hostId)
        {
            string error = null;

            // The stored name is the file name of the already checked target path, so any
            // directory parts of the uploaded name are dropped.
            result.UploadedFile.FileName = Path.GetFileName(filePath);

            var extension = Path.GetExtension(filePath);
            // Ordinal, case-sensitive compare: "pkg.DZPKG" is rejected with the extension error.
            if (extension == ".dzpkg")
            {
                var dirName = Path.GetDirectoryName(filePath);
                // Unzips next to the archive, so manifest.bin and the tool files land in the token
                // directory. An entry that already exists makes ExtractToDirectory throw, and
                // UploadAndValidate's catch turns that into the generic error.
                ZipFile.ExtractToDirectory(filePath, dirName);

                var manifestFile = "manifest.bin";
                var manifestFilePath = Path.Combine(dirName, manifestFile);

                if (File.Exists(manifestFilePath))
                {
                    var manifest = await LoadManifest(manifestFilePath).ConfigureAwait(false);
                    // DeserializeObject returns null for a manifest whose JSON text is just null;
                    // that is reported as a bad structure.
                    if (manifest != null)
                    {
                        result.UploadedFile.CreatedDate = manifest.CreatedDate;
                        result.UploadedFile.Description = manifest.FirmwareDescription;
                        result.UploadedFile.Version = manifest.FirmwareVersion;
                        result.DegreeOfParallelism = manifest.DegreeOfParallelism;
                        // An empty or missing model name is a hard error, while a name with no id
                        // mapping becomes MissingModelName below.
                        if (!string.IsNullOrEmpty(manifest.ModelName))
                        {
                            var modelIdMap = await _idMapRepository.GetAsync(manifest.ModelName).ConfigureAwait(false);
                            if (modelIdMap != null)
                            {
                                result.ModelId = (int)modelIdMap.NumericId;
                                foreach (var profileName in manifest.ProfileNames)
                                {
                                    // Profile ids are looked up by a global id built from the
                                    // model name and the profile name, not by the profile name
                                    // alone.
                                    var profileIdMap = await _idMapRepository.GetAsync(ProfileInfoExtensions.GetProfileGlobalUniqueId(manifest.ModelName, profileName)).ConfigureAwait(false);
                                    if (profileIdMap != null)
                                    {
                                        result.ProfileIds.Add((int)profileIdMap.NumericId);
                                    }
                                    else
                                    {
                                        // The first profile with no id mapping is recorded and the
                                        // method returns at once. Error keeps its value from
                                        // before the call, later profiles are not checked, and the
                                        // original file name marker is not written.
                                        result.MissingProfileNames.Add(profileName);
                                        return;
                                    }
                                }

                                // Text that VallalinVersionParser rejects is a format error. Text
                                // it accepts is compared with the running system version.
                                if (VallalinVersionParser.TryParse(manifest.VallalinMinVersion, out var uploadedMinVersion))
                                {
                                    if (await VersionIsCompatible(uploadedMinVersion).ConfigureAwait(false))
                                    {
                                        // Host checks run only for host uploads. Schedule uploads
                                        // pass straight to writing the marker when the version
                                        // fits.
                                        if (hostId != null)
                                        {
                                            var host = await _hostService.GetHostById(hostId.Value).ConfigureAwait(false);
                                            if (host != null)
                                            {
                                                // The model name must match the host's model name,
                                                // ignoring case.
                                                if (string.Equals(host.Model.Name, manifest.ModelName, StringComparison.InvariantCultureIgnoreCase))
                                                {
                                                    var profile = await _profileService.TryFindProfile(host.Model.Id, host.ProfileId, true).ConfigureAwait(false);
                                                    // An empty profile list in the manifest allows every
                                                    // profile. Otherwise the host's current profile name
                                                    // must be listed, ignoring case.
                                                    if (!manifest.ProfileNames.Any() || manifest.ProfileNames.Any(x => string.Equals(x, profile.Name, StringComparison.InvariantCultureIgnoreCase)))
                                                    {
                                                        // A package that needs a restart is refused unless
                                                        // the host's profile has an action that
                                                        // RebootActionInfo recognises as a reboot, since
                                                        // RunPostUpdateChecks reboots through that action.
                                                        if (manifest.NeedRestart && !profile.Actions.Any(RebootActionInfo.IsRebootAction))
                                                        {
                                                            error = "Пакет обновления прошивки устройства требует перезагрузку устройства после обновления. Профиль устройства не поддерживает перезагрузку (отсутствует reboot action в профиле устройства)";
                                                        }
                                                        // fwType is checked only when the reboot check
                                                        // passed, so at most one of these two messages is
                                                        // reported.
                                                        if (error == null && string.IsNullOrEmpty(manifest.FwType))
                                                        {
                                                            error = "Отсутствует 'fwType' в манифесте";
                                                        }
                                                    }
                                                    else
                                                    {
                                                        error = "Пакет обновления не совместим с текущем профилем: " + profile.Name;
                                                    }
                                                }
                                                else
                                                {
                                                    error = "Пакет обновления предназначен для другой модели: " + manifest.ModelName;

                                                }
                                            }
                                            else
                                                error = $"Устройство с ID={hostId} не найдено";
                                        }

                                        // The marker file is what later runs read as the original
                                        // file name. It is written only when every check that
                                        // applied has passed.
                                        if (error == null)
                                        {
                                            await File.WriteAllTextAsync(Path.Combine(dirName, ORIGINAL_FILE_NAME), result.UploadedFile.FileName).ConfigureAwait(false);
                                        }
                                    }
                                    else
                                    {
                                        // Fetches the version again only to show it in the
                                        // message; the comparison itself used VersionIsCompatible.
                                        var currentVersion = await _versionProvider.GetVersion().ConfigureAwait(false);
                                        error = $"Файл обновления не совместим с текущей версией системы. Файл обновления для версии - {uploadedMinVersion}. Текущая версия системы - {currentVersion}.";
                                    }
                                }
                                else
                                {
                                    error = "Манифест содержит версию в некорректном формате";
                                }
                            }
                            else
                            {
                                // An unknown model is reported through MissingModelName with Error
                                // left null, so no marker is written and none of the later checks
                                // run.
                                result.MissingModelName = manifest.ModelName;
                            }
                        }
                        else
                        {
                            error = "В манифесте отсутствует имя модели";
                        }
                    }
                    else
                    {
                        error = $"Файл {manifestFile} имеет некорректную структуру";
                    }
                }
                else
                {
                    error = $"Файл {manifestFile} не найден";
                }
            }
            else
                error = $"Актуальное расширение файла ({extension}) не совпадает с ожидаемым (.dzpkg)";

            // Null on success. Branches that only set Missing fields also end here with Error
            // null.
            result.Error = error;
        }

        /// <summary>
        /// Compatible when the running version is at least the manifest minimum. For example,
        /// minimum 3.1 with current 3.0.9 is refused, while minimum 3.1 with current 3.1 passes.
        /// </summary>
        async Task<bool> VersionIsCompatible(Version uploadedMinVersion)
        {
            var result = false;
            var currentVersion = await _versionProvider.GetVersion().ConfigureAwait(false);
            if (currentVersion >= uploadedMinVersion)
            {
                result = true;
            }
            return result;
        }
        /// <summary>
        /// Returns false with hostId 0 when no directory matches. The token is passed as the search
        /// pattern.
        /// </summary>
        bool TryGetHostIdByToken(string token, out int hostId)
        {
            var result = false;

            hostId = 0;

            // Searches every level under the tmp folder for a directory whose name matches the
            // token, and takes the first one found.
            var tmpDir = Directory.GetDirectories(Path.Combine(FirmwareUpdateRepository.FirmwareUpdateFolder, "tmp"), token, SearchOption.AllDirectories).FirstOrDefault();

            if (tmpDir != null)
            {
                var hostDirInfo = Directory.GetParent(tmpDir);
                // The parent directory's name is parsed as the host id; for example
                // ".../tmp/42/<token>" gives 42. A non-numeric parent name throws FormatException.
                hostId = int.Parse(hostDirInfo.Name);
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Switches polling to Firmware, then saves the Firmware state and a description that names
        /// the firmware type, and for scheduled runs also the schedule. After saving it sends cache
        /// and host update notifications, and for schedules adds a schedule event. It returns the
        /// state read from the host entity after the polling switch but before the new state is
        /// set.
        /// </summary>
        async Task<HostStatus> PrepareHostForFirmwareUpdate(HostEntity host, ScheduleEntity schedule, FirmwareUpdateManifest manifest)
        {
            // The polling status call is not given ConfigureAwait(false), unlike the other awaits
            // here.
            await _hostService.SetHostPollingStatus(host, HostStatus.Firmware);

            var state = host.GetState();
            host.State = HostStatus.Firmware.ToString("G");
            // The description shown to users says whether the switch came from a manual request or
            // a named schedule.
            host.StateDescription = schedule == null ? _hostEventMessageBuilder.BuildHostMovedToFwUpdateMessage(manifest.FwType) : _hostEventMessageBuilder.BuildHostMovedToFwUpdateByScheduleMessage(schedule.Name, manifest.FwType);
            await _hostService.Save(host);

            // Notifications are sent only after Save, so anything they trigger reads the already
            // stored Firmware state.
            _cacheInvalidationInitiatorService.NotifyHostMaintenance();
            _hostRedisNotificationService.NotifyHostUpdatedForce(host.Id);
            if (schedule != null)
            {
                var scheduleShort = _hostEventMessageBuilder.BuildScheduleHostMovedToFwUpdateShortMessage();
                var scheduleFull = _hostEventMessageBuilder.BuildScheduleHostMovedToFwUpdateFullMessage(host.Model.Name, host.SerialNumber, manifest.FwType);
                await CreateScheduleEvent(schedule, scheduleShort, scheduleFull, host).ConfigureAwait(false);
            }

            return state;
        }

        /// <summary>
        /// Only a Success status returns the host to Active, clears its description, saves and
        /// sends notifications. Fail and Unknown put the host into SERVICE mode with a description
        /// naming the firmware type.
        /// </summary>
        async Task MoveHostToPrevState(HostEntity host, HostStatus prevState, FirmwareUpdateStatus fwUpdateStatus, FirmwareUpdateManifest manifest)
        {
            if (fwUpdateStatus != FirmwareUpdateStatus.Success)
            {
                var stateDescription = _hostEventMessageBuilder.BuildHostServiceModeDueToFwUpdateFailedDescription(manifest.FwType);

                await _hostService.SetDeviceMode(host, "SERVICE", true, stateDescription);
            }
            else
            {
                host.State = HostStatus.Active.ToString("G");
                host.StateDescription = null;
                await _hostService.Save(host);

                _cacheInvalidationInitiatorService.NotifyHostMaintenance();
                _hostRedisNotificationService.NotifyHostUpdatedForce(host.Id);
            }
        }

        /// <summary>
        /// Builds and runs the manifest command, logs each step to the result directory and parses
        /// the output. On a Success parse it runs the follow-up checks and removes the host's
        /// configuration records; on a Fail parse it writes an event and sends a notification. The
        /// task status is updated both on return and when an exception escapes.
        /// </summary>
        async Task<FirmwareUpdateResult> RunFirmwareUpdate(HostEntity host, FirmwareUpdateManifest manifest, string token, string timestamp, ScheduleEntity schedule, HostInfo hostInfo, ProfileInfo profile)
        {
            FirmwareUpdateOutputParsingResult parsingResult = null;
            try
            {
                // Returns the real command with the password filled in, a masked copy for logging,
                // and the full paths of the tool and firmware files.
                var command = PrepareCommand(host, manifest, hostInfo, token, schedule?.Id, out var commandForLog, out var toolFilePath, out var firmwareFilePath);
                var firmwareUpdateResultDirName = FirmwareUpdateRepository.GetFirmwareUpdateResultDirName(host.Id, timestamp);
                await FirmwareUpdateResultLogger.LogResult(
                    firmwareUpdateResultDirName,
                    "Запущено обновление прошивки на версию " + manifest.FirmwareVersion + " - " + commandForLog).ConfigureAwait(false);

                ShellRunResult shellRunResult;
                try
                {
                    // On non-Windows systems the tool and the firmware file are made executable
                    // before the command runs.
                    if (!IsWindows)
                    {
                        Bash.Execute("chmod +x " + toolFilePath);
                        Bash.Execute("chmod +x " + firmwareFilePath);
                    }
                    // Runs and waits for the command; its output also goes to the logger and to a
                    // results file named firmware_update_result.
                    shellRunResult = _shellRunner.Execute(command, outputToLogger: true, commandResultLogsFileName: "firmware_update_result", hostInfo, wait: true);
                }
                catch (Exception e)
                {
                    _log.Error(e);
                    // A shell failure is replaced by a result with empty output, so logging and
                    // parsing still run and decide the outcome instead of the exception.
                    shellRunResult = new ShellRunResult(string.Empty);
                }
                // Only has an effect in predefined stub mode, where it waits a delay given in the
                // first output line.
                await StubDelay(shellRunResult.Output).ConfigureAwait(false);
                await FirmwareUpdateResultLogger.LogResult(
                    firmwareUpdateResultDirName,
                    "Завершено обновление прошивки на версию " + manifest.FirmwareVersion).ConfigureAwait(false);
                // The full command output is stored in its own file in the result directory, and
                // the next line refers to that file by name.
                await FirmwareUpdateResultLogger.LogOutput(firmwareUpdateResultDirName, shellRunResult.Output).ConfigureAwait(false);
                await FirmwareUpdateResultLogger.LogResult(
                    firmwareUpdateResultDirName,
                    $"Код результата команды на обновление: {shellRunResult.ExitCode}, output команды - {FirmwareUpdateResultLogger.COMMAND_OUTPUT_FILE_NAME}").ConfigureAwait(false);

                // The parser returns two statuses: ParseResult, from reading the logs, drives the
                // branches below, while UpdateResult is logged and is also used on the exception
                // path.
                parsingResult = FirmwareUpdateOutputParser.Parse(shellRunResult, manifest);

                var parseRes = parsingResult.ParseResult == FirmwareUpdateStatus.Fail ? "Завершено с неудачей" : parsingResult.ParseResult.ToString("G");
                await FirmwareUpdateResultLogger.LogResult(
                    firmwareUpdateResultDirName,
                    "Результат анализа логов обновления: " + parseRes).ConfigureAwait(false);

                var resText = parsingResult.UpdateResult == FirmwareUpdateStatus.Fail ? "Завершено с неудачей" : parsingResult.UpdateResult.ToString("G");
                await FirmwareUpdateResultLogger.LogResult(
                    firmwareUpdateResultDirName,
                    "Результат обновления: " + resText).ConfigureAwait(false);

                var firmwareUpdateEndedShortMessage =
                    _hostEventMessageBuilder.BuildFirmwareUpdateEndedShortMessage();

                // Null means no follow-up check failed; any value turns the final status into
                // Fail.
                FirmwareUpdateCheckError? checkError;
                switch (parsingResult.ParseResult)
                {
                    case FirmwareUpdateStatus.Success:
                        // Host configuration records are removed after any Success parse, whether
                        // or not the follow-up checks passed.
                        checkError = await RunPostUpdateChecks(host, manifest, timestamp, hostInfo, profile, firmwareUpdateResultDirName);
                        await _hostConfigurationRepository.DeleteByHostId(host.Id).ConfigureAwait(false);
                        break;
                    case FirmwareUpdateStatus.Fail:
                        // The host event text names the schedule only when one was passed to this
                        // method.
                        var firmwareUpdateEndedFullMessage = schedule == null ? _hostEventMessageBuilder.BuildFirmwareUpdateEndedFailFullMessage(manifest.FirmwareVersion) : _hostEventMessageBuilder.BuildFirmwareUpdateEndedFailWithScheduleNameFullMessage(manifest.FirmwareVersion, schedule.Name);

                        var hostEvent = await CreateHostEvent(
                            host,
                            firmwareUpdateEndedShortMessage,
                            firmwareUpdateEndedFullMessage).ConfigureAwait(false);

                        checkError = FirmwareUpdateCheckError.FwUpdate;
                        // Subscribers are told about a failed update with the same short and full
                        // text as the host event, stamped with that event's creation time.
                        _subscriptionRedisNotificationService
                            .Notify(new SubscriptionEventArgs(
                                host.Id,
                                SubscriptionEvents.FirmwareUpdateEnded,
                                firmwareUpdateEndedShortMessage,
                                firmwareUpdateEndedFullMessage,
                                hostEvent.CreateDate));

                        break;
                    default:
                        // Any other parse status, such as Unknown, throws; the catch below then
                        // writes the parser's UpdateResult as the task status.
                        throw new NotSupportedException(
                            $"Status should be either {FirmwareUpdateStatus.Success:G} or {FirmwareUpdateStatus.Fail:G}");
                }

                var result = new FirmwareUpdateResult(parsingResult.ParseResult, hostInfo);

                // For example, a Success parse followed by a failed GUID check reports Fail with
                // GuidCheckAfterFwUpdate.
                if (checkError != null)
                {
                    result.Status = FirmwareUpdateStatus.Fail;
                    result.ErrorResult = checkError;
                }

                // Replaces the Unknown task status, which unblocks later uploads and runs for this
                // host.
                await _firmwareUpdateTaskService.UpdateStatus(host.Id, result.Status).ConfigureAwait(false);

                return result;
            }
            catch (Exception)
            {
                // If parsing never happened, Fail is written. Otherwise the parser's UpdateResult
                // is written, which may differ from ParseResult.
                parsingResult ??= new FirmwareUpdateOutputParsingResult(FirmwareUpdateStatus.Fail, FirmwareUpdateStatus.Fail);
                await _firmwareUpdateTaskService.UpdateStatus(host.Id, parsingResult.UpdateResult).ConfigureAwait(false);
                throw;
            }
        }

        /// <summary>
        /// Runs the follow-up checks in order and returns the first error, or null when all pass:
        /// GUID after the update, then, if a restart is needed, a reboot and a second GUID check,
        /// then the manifest checking rules. Profile detection runs only after the rules pass.
        /// </summary>
        async Task<FirmwareUpdateCheckError?> RunPostUpdateChecks(HostEntity host, FirmwareUpdateManifest manifest, string timestamp, HostInfo hostInfo, ProfileInfo profile, string firmwareUpdateResultDirName)
        {
            if (!await CheckGuid(host, profile, hostInfo, null, manifest.FirmwareVersion, false, timestamp, firmwareUpdateResultDirName).ConfigureAwait(false))
            {
                return FirmwareUpdateCheckError.GuidCheckAfterFwUpdate;
            }

            if (manifest.NeedRestart)
            {
                if (profile != null)
                {
                    // Uses the first profile action recognised as a reboot. When none exists the
                    // reboot and its GUID check are skipped without an error.
                    var rebootAction = profile.Actions
                        .Where(RebootActionInfo.IsRebootAction)
                        .Select(RebootActionInfo.Parse)
                        .FirstOrDefault();

                    if (rebootAction != null)
                    {
                        // The reboot runs through the device data collector using the action's
                        // name; the GUID check after it waits again before polling.
                        await _deviceModelDataCollector.RunAction(hostInfo, profile, rebootAction.Action.Name).ConfigureAwait(false);

                        if (!await CheckGuid(host, profile, hostInfo, null, manifest.FirmwareVersion, true, timestamp, firmwareUpdateResultDirName).ConfigureAwait(false))
                        {
                            return FirmwareUpdateCheckError.GuidCheckAfterReboot;
                        }
                    }
                }
                else
                {
                    // A missing profile when a restart is needed is reported as a Reboot error.
                    _log.Error($"Can not perform reboot after firmware update - profile for model {host.Model.Name} with ID={host.Model.Id} and profile ID {host.ProfileId} not found");
                    return FirmwareUpdateCheckError.Reboot;
                }
            }

            // Rules are checked only after any reboot, so the values collected reflect the
            // restarted device.
            var checkResult = await ExecuteCheckingRules(manifest, hostInfo, host, null, timestamp).ConfigureAwait(false);
            if (checkResult)
            {
                await AutoDetectProfile(host, null, timestamp);
            }
            else
            {
                return FirmwareUpdateCheckError.FwCheckRule;
            }

            return null;
        }

        /// <summary>
        /// The manifest file holds encrypted text; it is decrypted to JSON and deserialized. A
        /// missing file or failed decryption throws to the caller.
        /// </summary>
        async Task<FirmwareUpdateManifest> LoadManifest(string manifestFilePath)
        {
            var encryptedManifest = await File.ReadAllTextAsync(manifestFilePath).ConfigureAwait(false);
            var decryptedManifest = _encryptor.Decrypt(encryptedManifest);
            var manifest = JsonConvert.DeserializeObject<FirmwareUpdateManifest>(decryptedManifest);
            return manifest;
        }

        /// <summary>
        /// Read once per process; chooses whether chmod is run before the update command.
        /// </summary>
        static readonly bool IsWindows = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows);

        /// <summary>
        /// Fills the {IP}, {LOGIN} and {firmwareFile} placeholders first. It then makes a log copy
        /// with {PASSWORD} masked and fills the real password only into the command that runs.
        /// Finally the tool name and firmware file name are swapped for full paths in the package
        /// directory. For example "flash -f {firmwareFile}" with firmware "fw.bin" and directory D
        /// becomes "D/flash -f D/fw.bin".
        /// </summary>
        static string PrepareCommand(HostEntity host, FirmwareUpdateManifest manifest, HostInfo hostInfo, string token, int? scheduleId, out string commandForLog, out string toolFilePath, out string firmwareFilePath)
        {
            var command = manifest.UpdateCommand.Replace("{IP}", host.IpAddress)
                .Replace("{LOGIN}", hostInfo.Username)
                .Replace("{firmwareFile}", manifest.FirmwareFile);
            commandForLog = command.Replace("{PASSWORD}", "***");
            command = command.Replace("{PASSWORD}", hostInfo.Password);

            // The tool is taken to be the first space-separated word of the command after the
            // placeholders are filled.
            var toolFileName = command.Split(" ").First();
            // A schedule id picks the shared schedule location; manual runs use the host's
            // directory for the token.
            var updateTmpDir = scheduleId != null ? FirmwareUpdateRepository.GetFirmwareUpdateTmpDirNameForSchedule(token) : FirmwareUpdateRepository.GetFirmwareUpdateTmpDirName(host.Id, token);
            toolFilePath = Path.Combine(updateTmpDir, toolFileName);
            firmwareFilePath = Path.Combine(updateTmpDir, manifest.FirmwareFile);
            // Replace changes every occurrence of each name, so both file names must appear only
            // where a path is meant.
            command = command.Replace(toolFileName, toolFilePath).Replace(manifest.FirmwareFile, firmwareFilePath);
            return command;
        }

        /// <summary>
        /// Only in predefined stub mode: a first output line such as "STUB_DELAY_IN_SEC:30" causes
        /// a 30-second wait. Any other first line, or a number that does not parse, means no wait.
        /// </summary>
        async Task StubDelay(string output)
        {
            if (_configService.StubProps.Mode == StubMode.Predefined)
            {
                // The output is split on the platform's newline, so only the first line of output
                // written that way is looked at.
                var stubDelayLine = output.Split(Environment.NewLine).FirstOrDefault();
                if (!string.IsNullOrEmpty(stubDelayLine))
                {
                    var delayLineParts = stubDelayLine.Split(":");
                    // Exactly one colon is required; "STUB_DELAY_IN_SEC:30:x" gives three parts
                    // and is ignored.
                    if (delayLineParts.Length == 2)
                    {
                        if (delayLineParts[0] == "STUB_DELAY_IN_SEC")
                        {
                            if (int.TryParse(delayLineParts[1], out var delayInSec))
                            {
                                await Task.Delay(TimeSpan.FromSeconds(delayInSec)).ConfigureAwait(false);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Polls the profile's GUID variable to confirm the device is back. It waits before each
        /// attempt and succeeds on the first value that is defined and parses as a Guid. On failure
        /// it writes a host event, since every caller here passes a null schedule, and a log line
        /// saying whether this was after the update or after the reboot.
        /// </summary>
        async Task<bool> CheckGuid(HostEntity host, ProfileInfo profileInfo, HostInfo hostInfo, ScheduleEntity schedule, string fwVersion, bool afterReboot, string timestamp, string firmwareUpdateResultDirName)
        {
            var result = false;

            if (profileInfo.WellKnownVariables.TryGetValue(WellKnownVariables.Guid, out var guidVariable))
            {
                // The values come from app settings; a value that is present but not a number
                // makes int.Parse throw. The defaults are 3 attempts and a 150-second first wait,
                // then 60 seconds.
                var maxRetries = ConfigurationManager.AppSettings["MaxGuidCheckingRetries"] != null ? int.Parse(ConfigurationManager.AppSettings["MaxGuidCheckingRetries"]) : 3;
                var firstDelayInSec = ConfigurationManager.AppSettings["FirstDelayBeforeGuidChecking"] != null ? int.Parse(ConfigurationManager.AppSettings["FirstDelayBeforeGuidChecking"]) : 150;
                var nextDelayInSec = ConfigurationManager.AppSettings["NextDelaysBeforeGuidChecking"] != null ? int.Parse(ConfigurationManager.AppSettings["NextDelaysBeforeGuidChecking"]) : 60;

                var retryCount = 0;
                // With the defaults the waits are 150, 60 and 60 seconds, so a device that never
                // answers fails after about 270 seconds of waiting plus the polling time.
                while (retryCount < maxRetries)
                {
                    var delay = retryCount == 0 ? firstDelayInSec : nextDelayInSec;
                    var delayTimeSpan = TimeSpan.FromSeconds(delay);

                    _log.Debug($"Delay in {delay} sec before guid checking");
                    await FirmwareUpdateResultLogger.LogResult(
                        firmwareUpdateResultDirName,
                        $"Задержка в {delay} секунд перед опросом GUID");
                    await Task.Delay(delayTimeSpan).ConfigureAwait(false);
                    _log.Debug($"Attempt {retryCount + 1} for guid checking");
                    // Each attempt collects the variable fresh; the flag arguments are passed as
                    // they are to the data collector.
                    var guidVariableData = await _deviceModelDataCollector.CollectVariable(guidVariable, hostInfo, null, null, null, true, false).ConfigureAwait(false);
                    // A null or undefined value, or one that does not parse as a Guid, just moves
                    // on to the next attempt.
                    if (guidVariableData.Data?.Value != null && !(guidVariableData.Data).IsUndefined)
                    {
                        if (Guid.TryParse(guidVariableData.Data.Value.ToString(), out var guid))
                        {
                            result = true;
                            await FirmwareUpdateResultLogger.LogResult(
                                firmwareUpdateResultDirName,
                                afterReboot
                                    ? $"Успешно получен UID устройства {guid} после перезагрузки"
                                    : $"Успешно получен UID устройства {guid} после обновления прошивки").ConfigureAwait(false);

                            break;
                        }
                    }

                    retryCount++;
                }
            }
            else
            {
                await FirmwareUpdateResultLogger.LogResult(
                    firmwareUpdateResultDirName,
                    $"Профиль устройства не поддерживает получение GUID, невозможно проверить доступность устройства.");
            }

            // A profile without a GUID variable also reaches this point, so the check counts as
            // failed and the update is reported as failed.
            if (!result)
            {
                if (schedule == null)
                {
                    var shortMessage = _hostEventMessageBuilder.BuildGuidCheckFailedShortMessage();
                    var fullMessage = afterReboot
                        ? _hostEventMessageBuilder.BuildGuidCheckFailedAfterRebootFullMessage(fwVersion)
                        : _hostEventMessageBuilder.BuildGuidCheckFailedAfterFwUpdateFullMessage(fwVersion);
                    await CreateHostEvent(host, shortMessage, fullMessage).ConfigureAwait(false);
                }
                await FirmwareUpdateResultLogger.LogResult(
                    firmwareUpdateResultDirName,
                    afterReboot
                        ? "Устройство не доступно после перезагрузки после обновления прошивки на версию " + fwVersion
                        : "Устройство не доступно после обновления прошивки на версию " + fwVersion).ConfigureAwait(false);
            }

            return result;
        }

        /// <summary>
        /// Every rule reads a value from the device as a string and compares it with the expected
        /// value, ignoring case. Every rule is evaluated even after a mismatch, and any mismatch
        /// gives false. An empty rule list returns true without writing any event.
        /// </summary>
        async Task<bool> ExecuteCheckingRules(FirmwareUpdateManifest manifest, HostInfo hostInfo, HostEntity host, ScheduleEntity schedule, string timestamp)
        {
            var result = true;

            if (manifest.CheckingRules.Any())
            {
                foreach (var checkingRule in manifest.CheckingRules)
                {
                    // Each rule becomes a temporary STRING variable with no transforms, using the
                    // same source for real and stub collection.
                    var value = await _deviceModelDataCollector.CollectValue(new VariableInfo
                    {
                        Source = new VariableSource
                        {
                            Source = checkingRule.Source,
                            StubSource = checkingRule.Source,
                            SourceTransformers = Array.Empty<ISourceTransform>(),
                            StatusTransformers = Array.Empty<ISourceTransform>()
                        },
                        Type = "STRING"
                    }, hostInfo, true).ConfigureAwait(false);

                    // A null value becomes a null string, which matches only a null expected
                    // value.
                    if (!string.Equals(value?.ToString(), checkingRule.Value, StringComparison.InvariantCultureIgnoreCase))
                    {
                        result = false;
                    }
                }

                // One event is written for the combined result, pass or fail. Only a failure also
                // adds a line to the result log.
                var shortMessage = _hostEventMessageBuilder.BuildHostScheduleFwCheckShortMessage();
                if (result)
                {
                    string fullMessage;
                    if (schedule == null)
                    {
                        fullMessage = _hostEventMessageBuilder.BuildHostFwCheckOkFullMessage(manifest.FirmwareVersion);
                    }
                    else
                    {
                        fullMessage = _hostEventMessageBuilder.BuildHostScheduleFwCheckOkFullMessage(schedule.Name, manifest.FirmwareVersion);
                    }

                    await CreateHostEvent(host, shortMessage, fullMessage).ConfigureAwait(false);
                }
                else
                {
                    string fullMessage;
                    if (schedule == null)
                    {
                        fullMessage = _hostEventMessageBuilder.BuildHostFwCheckFailFullMessage();
                    }
                    else
                    {
                        fullMessage = _hostEventMessageBuilder.BuildHostScheduleFwCheckFailResultMessage(schedule.Name);
                    }

                    await CreateHostEvent(host, shortMessage, fullMessage).ConfigureAwait(false);

                    var firmwareUpdateResultDirName =
                        FirmwareUpdateRepository.GetFirmwareUpdateResultDirName(host.Id, timestamp);
                    await FirmwareUpdateResultLogger.LogResult(
                        firmwareUpdateResultDirName,
                        $"Проверка соответствия версии FW завершилась с ошибкой").ConfigureAwait(false);
                }
            }

            return result;
        }

        /// <summary>
        /// Runs host validation again with the host's current details so it can detect which
        /// profile now fits the device. A different profile is applied, with events and a log line.
        /// Validation errors only add a log line and leave the profile as it was.
        /// </summary>
        async Task AutoDetectProfile(HostEntity host, ScheduleEntity schedule, string timestamp)
        {
            var hostModel = host.ToAddHostModel();
            // The stored management password is encrypted; validation is given the decrypted
            // value.
            hostModel.ManagementPassword = _encryptor.Decrypt(hostModel.ManagementPassword);

            // Validated as an update of this host, with an empty list of other hosts.
            var validationScope = await _hostValidationService.Validate(hostModel, new List<AddHostModel>(), HostCreateOrUpdate.Update, host.Id).ConfigureAwait(false);

            var shouldCleanup = false;
            // Continues step by step until validation is done or reports an error; an error stops
            // the loop even if it is not done.
            while (!validationScope.IsDone() && !validationScope.Result.Errors.Any())
            {
                validationScope = await _hostValidationService.ContinueValidation(validationScope.Result.Id).ConfigureAwait(false);
                shouldCleanup = true;
            }

            // Cleanup is called only when at least one continuation step ran.
            if (shouldCleanup)
            {
                _hostValidationService.CleanupValidation(validationScope.Result.Id);
            }

            if (!validationScope.Result.Errors.Any())
            {
                // hostModel.ProfileId is the profile id as it stands after validation; a change
                // means a different profile matched.
                if (host.ProfileId != hostModel.ProfileId)
                {
                    // Changes the profile first, then looks it up only to get its name for the
                    // events and the log.
                    await _hostService.ChangeHostProfile(host, hostModel.ProfileId).ConfigureAwait(false);

                    var targetProfile = await _profileService.TryFindProfile(host.Model.Id, hostModel.ProfileId, true).ConfigureAwait(false);

                    string hostProfileChangedShortMessage;
                    string hostProfileChangedFullMessage;

                    if (schedule != null)
                    {
                        hostProfileChangedShortMessage = _hostEventMessageBuilder.BuildHostScheduleProfileChangedShortMessage();
                        hostProfileChangedFullMessage = _hostEventMessageBuilder.BuildHostScheduleProfileChangedFullMessage(schedule.Name, targetProfile.Name);

                    }
                    else
                    {
                        hostProfileChangedShortMessage = _hostEventMessageBuilder.BuildHostScheduleProfileChangedShortMessage();
                        hostProfileChangedFullMessage = _hostEventMessageBuilder.BuildHostProfileChangedAfterFwUpdateFullMessage(targetProfile.Name);
                    }

                    await CreateHostEvent(host, hostProfileChangedShortMessage, hostProfileChangedFullMessage).ConfigureAwait(false);

                    // The schedule event is added only for scheduled runs; every caller in this
                    // class passes a null schedule.
                    if (schedule != null)
                    {
                        var scheduleProfileChangedShortMessage = _hostEventMessageBuilder.BuildHostScheduleProfileChangedShortMessage();
                        var scheduleProfileChangedFullMessage = _hostEventMessageBuilder.BuildHostScheduleProfileChangedAfterFwUpdateFullMessage(host.Model.Name, host.SerialNumber, targetProfile.Name);

                        await CreateScheduleEvent(schedule, scheduleProfileChangedShortMessage, scheduleProfileChangedFullMessage, host).ConfigureAwait(false);
                    }

                    var firmwareUpdateResultDirName = FirmwareUpdateRepository.GetFirmwareUpdateResultDirName(host.Id, timestamp);
                    await FirmwareUpdateResultLogger.LogResult(
                        firmwareUpdateResultDirName,
                        $"Профиль опроса изменен на '{targetProfile.Name}'").ConfigureAwait(false);
                }
            }
            else
            {
                // All validation errors are joined with ';' for the debug log; the result log gets
                // only a general line.
                var errDesc = string.Join(';', validationScope.Result.Errors);
                _log.Debug("Autodetection erros:" + errDesc);
                var firmwareUpdateResultDirName =
                        FirmwareUpdateRepository.GetFirmwareUpdateResultDirName(host.Id, timestamp);
                await FirmwareUpdateResultLogger.LogResult(
                    firmwareUpdateResultDirName,
                    $"Не удалось автоопределить профиль опроса устройства").ConfigureAwait(false);
            }
        }

        Task<HostEventEntity> CreateHostEvent(HostEntity host, string shortMessage, string fullMessage)
        {
            // CreateDate is UTC, while HostDate is the host's device time derived from local now.
            var evt = new HostEventEntity
            {
                Host = host,
                CreateDate = DateTime.UtcNow,
                HostDate = host.GetDeviceTime(DateTime.Now),
                Sensor = shortMessage,
                Message = fullMessage
            };

            return _hostEventRepository.Create(evt);
        }

        Task CreateScheduleEvent(ScheduleEntity schedule, string shortDescription, string description, HostEntity host)
        {
            // Schedule events get the host's device time derived from UTC now; the two null
            // arguments are passed as they are.
            return _scheduleEventService.Create(shortDescription, description, schedule.Id, null, host.GetDeviceTime(DateTime.UtcNow), null);
        }

        /// <summary>
        /// Carries the outcome of one run. Status is settable so a failed follow-up check can turn
        /// a Success parse into Fail, with ErrorResult saying which check failed.
        /// </summary>
        class FirmwareUpdateResult
        {
            public HostInfo HostInfo { get; }

            public FirmwareUpdateStatus Status { get; set; }

            public FirmwareUpdateCheckError? ErrorResult { get; set; }

            public FirmwareUpdateResult(FirmwareUpdateStatus status, HostInfo hostInfo)
            {
                Status = status;
                HostInfo = hostInfo;
            }
        }
    }
}
