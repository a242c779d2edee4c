/*
 * Records firmware-update tasks per host and cleans up tasks still marked InProgress. Run treats
 * each such task as interrupted. It moves the host into service mode, writes result log files,
 * creates an attachment and a host event, and notifies subscribers. It then deletes the temporary
 * update folder and finally saves the changed statuses in one batch. Create, UpdateStatus and
 * GetLastFirmwareUpdate are thin wrappers over the repository, keyed by host id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Common.Enums;
using Vallalin.Common.FirmwareUpdate;
using Vallalin.Common.IO;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Extensions;
using Vallalin.Dal.Repositories.FirmwareUpdateTask;
using Vallalin.Dal.Repositories.HostEvent;
using Vallalin.Dal.TextTemplates.HostEvents;
using Vallalin.SharedLogic.Services.SubscriptionNotification;
using Vallalin.SharedLogic.Types;
using log4net;

namespace Vallalin.SharedLogic.Services.FirmwareUpdate
{
    public class FirmwareUpdateTaskService
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(FirmwareUpdateTaskService));

        private readonly FirmwareUpdateTaskRepository _firmwareUpdateTaskRepository;
        private readonly HostService _hostService;
        private readonly HostEventMessageBuilder _hostEventMessageBuilder;
        private readonly SubscriptionRedisNotificationService _subscriptionRedisNotificationService;
        private readonly HostEventRepository _hostEventRepository;
        private readonly AttachmentService _attachmentService;

        public FirmwareUpdateTaskService(FirmwareUpdateTaskRepository firmwareUpdateTaskRepository, HostService hostService, HostEventMessageBuilder hostEventMessageBuilder, SubscriptionRedisNotificationService subscriptionRedisNotificationService, HostEventRepository hostEventRepository, AttachmentService attachmentService)
        {
            _firmwareUpdateTaskRepository = firmwareUpdateTaskRepository;
            _hostService = hostService;
            _hostEventMessageBuilder = hostEventMessageBuilder;
            _subscriptionRedisNotificationService = subscriptionRedisNotificationService;
            _hostEventRepository = hostEventRepository;
            _attachmentService = attachmentService;
        }

        /// <summary>
        /// An exception in one task is logged and that task is skipped; the status changes of the
        /// handled tasks are saved after the loop.
        /// </summary>
        public async Task Run()
        {
            try
            {
                // Every task still in progress when Run is called is handled as interrupted.
                IList<FirmwareUpdateTaskEntity> tasks = await _firmwareUpdateTaskRepository.GetAllByStatus(FirmwareUpdateStatus.InProgress).ConfigureAwait(false);
                List<FirmwareUpdateTaskEntity> processedTasks = new();
                foreach (FirmwareUpdateTaskEntity task in tasks)
                {
                    try
                    {
                    // The status changes only in memory here. It reaches the store through the
                    // batch Save after the loop, and only if the whole body below succeeds for
                    // this task.
                    task.Status = FirmwareUpdateStatus.Interrupted.ToString("G");
                    HostEntity host = await _hostService.GetHostById(task.HostId).ConfigureAwait(false);

                    // переводим прибор в сервисный режим
                    await MoveHostToServiceMode(host);

                    // лог результата обновления ПО
                    string firmwareUpdateResultDirName = FirmwareUpdateRepository.GetFirmwareUpdateResultDirName(host.Id, task.Timestamp);
                    // An empty command-output file is written so that the result line below can
                    // refer to it by COMMAND_OUTPUT_FILE_NAME.
                    await FirmwareUpdateResultLogger.LogOutput(firmwareUpdateResultDirName, string.Empty);
                    await FirmwareUpdateResultLogger
                        .LogResult(firmwareUpdateResultDirName,
                            $"Прервано обновление, output команды - {FirmwareUpdateResultLogger.COMMAND_OUTPUT_FILE_NAME}")
                        .ConfigureAwait(false);
                    // A Failed status gets a fixed Russian phrase; any other status is written by
                    // its enum name.
                    string resText = task.GetStatus() == FirmwareUpdateStatus.Failed ? "Завершено с неудачей" : task.GetStatus().ToString("G");
                    await FirmwareUpdateResultLogger.LogResult(firmwareUpdateResultDirName, $"Результат обновления: {resText}").ConfigureAwait(false);

                    // The attachment id may be null, and it is stored on the host event either
                    // way.
                    long? attachmentId = await AttachmentCreator.CreateAttachment(_attachmentService, host, task.Timestamp).ConfigureAwait(false);
                    
                    // создаем событие
                    string firmwareUpdateEndedShortMessage = _hostEventMessageBuilder.BuildFirmwareUpdateEndedShortMessage();
                    string firmwareUpdateEndedFullMessage = _hostEventMessageBuilder.BuildFirmwareUpdateEndedInterruptedFullMessage(task.FirmwareUpdateVersion);
                    // The event's CreateDate is reused as the timestamp of the subscription
                    // notification below.
                    HostEventEntity hostEvent = await CreateHostEvent(host, firmwareUpdateEndedShortMessage, firmwareUpdateEndedFullMessage, attachmentId).ConfigureAwait(false);

                    // Шлем события об обновлении по подпискам
                    _subscriptionRedisNotificationService.Notify(new SubscriptionEventArgs(task.HostId,
                                                                                           SubscriptionEvents.HostFirmwareUpdated,
                                                                                           firmwareUpdateEndedShortMessage,
                                                                                           firmwareUpdateEndedFullMessage,
                                                                                           hostEvent.CreateDate));

                    // чистим временную папку процесса обновления ПО, возможно там остались файлы команды с чувствительной информацией
                    DirectoryEx.DeleteIfExists(FirmwareUpdateRepository.GetFirmwareUpdateTmpDirName(task.HostId, task.FirmwareUpdateRef), true);
                    // Added only after every step has succeeded, so a task that throws is left out
                    // of the batch save.
                    processedTasks.Add(task);
                    }
                    catch (Exception e)
                    {
                        _log.Error(e);
                    }
                }

                // Skips the repository call when no task was handled.
                if (processedTasks.Any())
                {
                    await _firmwareUpdateTaskRepository.Save(processedTasks).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                // Catches failures outside the per-task loop, such as the initial repository
                // query, so Run itself does not throw.
                _log.Error(e);
            }
        }

        /// <summary>
        /// Sets the host mode to "SERVICE", with a description built for an interrupted update.
        /// </summary>
        private async Task MoveHostToServiceMode(HostEntity host )
        {
            string stateDescription = _hostEventMessageBuilder.BuildHostServiceModeDueToFwUpdateInterruptedDescription();
            await _hostService.SetDeviceMode(host, "SERVICE", true, stateDescription).ConfigureAwait(false);
        }
        
        /// <summary>
        /// Returns whatever record the repository holds for this host.
        /// </summary>
        public Task<FirmwareUpdateTaskEntity> GetLastFirmwareUpdate(int hostId)
        {
            return _firmwareUpdateTaskRepository.GetByHostId(hostId);
        }

        /// <summary>
        /// Gives the record a new GUID id and stores the status as its enum name, so
        /// FirmwareUpdateStatus.InProgress becomes "InProgress". Only the UTC creation time is set
        /// here; the other dates arrive from the caller as strings.
        /// </summary>
        public Task Create(int hostId, string token, string firmwareUpdateCreateDate, string firmwareUpdateDescription, string firmwareUpdateVersion, string firmwareUpdateFileName, string timestamp, FirmwareUpdateStatus status = FirmwareUpdateStatus.InProgress)
        {
            FirmwareUpdateTaskEntity entity = new()
                                              {
                                                  Id = Guid.NewGuid().ToString(),
                                                  FirmwareUpdateRef = token,
                                                  HostId = hostId,
                                                  Status = status.ToString("G"),
                                                  FirmwareUpdateCreatedDate = firmwareUpdateCreateDate,
                                                  FirmwareUpdateDescription = firmwareUpdateDescription,
                                                  FirmwareUpdateVersion = firmwareUpdateVersion,
                                                  FirmwareUpdateFileName = firmwareUpdateFileName,
                                                  Timestamp = timestamp,
                                                  CreateDateUtc = DateTime.UtcNow
                                              };

            return _firmwareUpdateTaskRepository.PutByHostId(entity);
        }

        /// <summary>
        /// Rewrites only the status of the host's record. It saves the record as a one-element
        /// batch through the same Save that Run uses.
        /// </summary>
        public async Task UpdateStatus(int hostId, FirmwareUpdateStatus status)
        {
            FirmwareUpdateTaskEntity entity = await _firmwareUpdateTaskRepository.GetByHostId(hostId).ConfigureAwait(false);
            entity.Status = status.ToString("G");
            await _firmwareUpdateTaskRepository.Save(new []{entity}).ConfigureAwait(false);
        }

        private Task<HostEventEntity> CreateHostEvent(HostEntity host, string shortMessage, string fullMessage, long? attachmentId)
        {
            // CreateDate is in UTC, while HostDate comes from host.GetDeviceTime applied to the
            // local clock.
            HostEventEntity hostEventEntity = new()
                                              {
                                                  Host = host,
                                                  CreateDate = DateTime.UtcNow,
                                                  HostDate = host.GetDeviceTime(DateTime.Now),
                                                  Sensor = shortMessage,
                                                  Message = fullMessage,
                                                  AttachmentId = attachmentId
                                              };

            return _hostEventRepository.Create(hostEventEntity);
        }
    }
}
