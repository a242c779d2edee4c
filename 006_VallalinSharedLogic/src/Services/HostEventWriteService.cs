/*
 * Records host lifecycle and monitoring events: each method builds a name and description with the
 * message builder, stores the event through the write repository and, in most cases, publishes a
 * status-changed message over Redis pub/sub. Monitoring code calls TrackStatusWithParams with the
 * parameter events it gathered during a check. That method chooses between a bare status change, a
 * status change that lists parameters, or a parameters-only event, and all of them go through
 * TrackStatusOrParametersChanges. There the database write comes before the Redis publish, so an
 * exception from the write stops the notification. Registration, activation, deactivation and
 * start-of-monitoring events use the same builder and repository but skip the status logic.
 */
using Vallalin.Common.Enums;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Redis.Repositories;
using Vallalin.Dal.Repositories.HostData;
using Vallalin.Dal.Repositories.HostEvent;
using Vallalin.Dal.TextTemplates.HostEvents;
using Vallalin.SharedLogic.Extensions;
using Vallalin.SharedLogic.Types;
using log4net;
using System.Linq;
using Vallalin.SharedLogic.Events;
using Vallalin.SharedLogic.Events.Redis;

namespace Vallalin.SharedLogic.Services
{
    public class HostEventWriteService
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(HostEventWriteService));

        private readonly HostEventWriteRepository _hostEventWriteRepository;
        private readonly HostEventMessageBuilder _hostEventMessageBuilder;
        private readonly RedisPubSubRepository _redisPubSubRepository;
        private readonly HostDataRepository _hostDataRepository;

        public HostEventWriteService(HostEventMessageBuilder hostEventMessageBuilder,
            HostEventWriteRepository hostEventWriteRepository, RedisPubSubRepository redisPubSubRepository, HostDataRepository hostDataRepository)
        {
            _hostEventMessageBuilder = hostEventMessageBuilder;
            _hostEventWriteRepository = hostEventWriteRepository;
            _redisPubSubRepository = redisPubSubRepository;
            _hostDataRepository = hostDataRepository;
        }

        /// <summary>
        /// Passes toStatus as the event status as well, so the stored severity follows the status
        /// the host is moving into; parameters stays null for a bare status change.
        /// </summary>
        public async Task TrackStatus(HostEntity host, HostStatus fromStatus, HostStatus toStatus, string parameters = null) // состояние хоста, в которое он переключается
        {
            var eventName = _hostEventMessageBuilder.BuildChangeStatusName();
            await TrackStatusOrParametersChanges(host, fromStatus, toStatus, toStatus, eventName, parameters, SubscriptionEvents.ChangeStatus);
        }

        /// <summary>
        /// Passes toStatus as both the from and the to status, so the Redis message shows no
        /// transition, while the severity comes from eventStatus, which TrackStatusWithParams sets
        /// to the heaviest parameter status.
        /// </summary>
        internal async Task TrackParametersChange(HostEntity host, HostStatus toStatus, HostStatus eventStatus, string parameters)
        {
            var eventName = _hostEventMessageBuilder.BuildChangeParametersName();
            await TrackStatusOrParametersChanges(host, toStatus, toStatus, eventStatus, eventName, parameters, SubscriptionEvents.ChangeParameters);
        }

        // привязка события к пользователю: на данный момент не требуется, поскольку события - внутренние 
        private async Task TrackStatusOrParametersChanges(HostEntity host, HostStatus fromStatus, HostStatus toStatus, HostStatus eventStatus,
            string eventName, string? parameters, SubscriptionEvents eventType)
        {
            // The description always describes toStatus, even for a parameters-only event, with
            // the parameter text handed to the builder alongside it.
            var transcript = _hostEventMessageBuilder.GetTextFromTemplate(toStatus.GetDescriptionTemplate());
            var description = _hostEventMessageBuilder.BuildChangeStatusDescription(toStatus.GetString(), transcript, parameters);

            // Severity comes from eventStatus through GetEventSeverity, not from toStatus
            // directly; this lets a parameters-only event carry a heavier severity than the
            // unchanged host status.
            await _hostEventWriteRepository.GenerateEvent(host, eventName, description, eventStatus.GetEventSeverity());

            PubMessageToRedis(host.Id, fromStatus, toStatus, eventName, description, eventType);
            _log.Debug($"Created event hostId: {host.Id} to {toStatus:G}");
        }

        /// <summary>
        /// Wraps a single message, with its boolean flag set to false, in a list and publishes it
        /// on the EVENT_HOST_STATUS_CHANGED channel whatever the event type; subscribers tell the
        /// kinds apart by eventType. The from and to statuses may be null, as the activation and
        /// deactivation events send them.
        /// </summary>
        public void PubMessageToRedis(int hostId, HostStatus? fromStatus, HostStatus? toStatus,
            string shortMessage, string fullMessage, SubscriptionEvents eventType)
        {
            var hostStatusChangedEventMessages = new List<HostStatusChangedEventMessage>();
            var hostStatusChangedEventMessage = new HostStatusChangedEventMessage(
                shortMessage, fullMessage, false, eventType);
            hostStatusChangedEventMessages.Add(hostStatusChangedEventMessage);
            _redisPubSubRepository.Pub(EventType.EVENT_HOST_STATUS_CHANGED, new HostStatusChangedEvent(hostId, fromStatus, toStatus,
                hostStatusChangedEventMessages));
        }

        // отслеживание изменений по переменным в ходе мониторинга
        internal async Task TrackStatusWithParams(List<StatusChangeEvent> eventAccumulator, 
           HostEntity host, HostStatus newStatus)
        {
            // получить состояние хоста 
            var existingStatus = host.GetState();

            // прошлые события блокированы, уведомления не отправлялись
            if (!eventAccumulator.Any())
            {
                // если статус не изменился, то нет необходимости посылать событие в EventService 
                if (existingStatus != newStatus)
                {
                    // смена статуса (без параметров)
                    await TrackStatus(host, existingStatus, newStatus);
                }

                // события для уведомлений не блокированы
                return;
            }

            // сделать строку со всеми параметрами, по которым обнаружены проблемы
            var parameters = string.Join("", eventAccumulator.Select(x => x.ParameterInfo));

            // по изменившимся переменным отправить события, по которым уведомления необходимо блокировать
            // сначала обработать события, которые суть смена статуса (при этом в уведомлении будут указаны параметры, которые вызвали смену статуса)
            if (existingStatus != newStatus)
            {
                await TrackStatus(host, existingStatus, newStatus, parameters);
            }

            // далее обработать события, при которых статус хоста не изменился - только присутствует новая информация
            else
            {
                // получить статус из событий, имеющих наибольший вес 
                var eventStatus = HostStatus.Ok;
                // Keeps the highest VariableStatus by enum order, starting from Ok. Entries at Ok
                // or below leave it at Ok, and a single higher entry among several Ok ones decides
                // the severity on its own.
                foreach (var statusEvent in eventAccumulator)
                {
                    if (statusEvent.VariableStatus > eventStatus)
                    {
                        eventStatus = statusEvent.VariableStatus;
                    }
                }

                // newStatus equals existingStatus on this branch, so the published message reports
                // the unchanged status on both sides.
                await TrackParametersChange(host, newStatus, eventStatus, parameters);
            }
        }

        public async Task LogStartMonitoring()
        {
            // Обнаружение хоста осуществляется только при получении данных от агента!
            var unprocessed = await _hostDataRepository.GetLast10Unprocessed().ConfigureAwait(false);
            // Only uploads from the last five minutes of UTC time count, so older unprocessed data
            // does not announce a monitoring start; the comparison holds only if UploadDate is
            // stored in UTC.
            var timestamp = DateTime.UtcNow.Subtract(TimeSpan.FromMinutes(5));
            // One event is created per qualifying record, so a host with two recent records gets
            // two start events.
            foreach (var data in unprocessed.Where(x => x.UploadDate > timestamp))
            {
                var host = data.Host;
                await CreateStartMonitoringEvent(host).ConfigureAwait(false);
            }
        }

        private async Task CreateStartMonitoringEvent(HostEntity host)
        {
            var eventName = _hostEventMessageBuilder.BuildStartMonitoringName();
            var eventDescription = _hostEventMessageBuilder.BuildStartMonitoringDescription();

            // The entity is built directly rather than through GenerateEvent, and stores the
            // severity both as its integer value and as its name text.
            var hostEvent = new HostEventEntity
            {
                CreateDate = DateTime.UtcNow,
                Host = host,
                Name = eventName,
                Description = eventDescription,
                Severity = (int)EventSeverity.Info,
                SeverityStr = EventSeverity.Info.ToString("G")
            };

            await _hostEventWriteRepository.Create(hostEvent);

            var state = host.GetState();

            // Passes the current state as both from and to, since starting monitoring does not
            // change the host's status.
            PubMessageToRedis(host.Id, state, state, eventName, eventDescription, SubscriptionEvents.HostStartMonitoring);
        }

        public async Task ActivationHostEvent(HostEntity host, int? userId, string ipAddress)
        {
            var eventName = _hostEventMessageBuilder.BuildRegisteredActivationHostName();
            var eventDescription =
                    _hostEventMessageBuilder.BuildRegisteredActivationHostDescription(host.Guid, host.IpAddress,
                        host.Name, host.OsVersion, host.SerialNumber);

            await _hostEventWriteRepository.GenerateEvent(host, eventName, eventDescription, EventSeverity.Info, ipAddress, userId);
            // Null statuses mark this as an event that does not change status in the published
            // message.
            PubMessageToRedis(host.Id, null, null, eventName, eventDescription, SubscriptionEvents.ActivationRemoteHost);
        }

        public async Task DeactivationHostEvents(HostEntity host, HostStatus previousState, int? userId, string ipAddress)
        {
            var eventName = _hostEventMessageBuilder.BuildRegisteredDeactivationHostName();
            var eventDescription =
                _hostEventMessageBuilder.BuildRegisteredDeactivationHostDescription(host.Guid, host.IpAddress,
                    host.Name, host.OsVersion, host.SerialNumber);
            await _hostEventWriteRepository.GenerateEvent(host, eventName, eventDescription, EventSeverity.Info, ipAddress, userId);
            PubMessageToRedis(host.Id, null, null, eventName, eventDescription, SubscriptionEvents.DeactivationRemoteHost);
        }

        public async Task RegisteredHostEvent(HostEntity host, string ipAddress)
        {
            var templateName = _hostEventMessageBuilder.BuildRegisteredNewHostName();
            var templateDescription =
                _hostEventMessageBuilder.BuildRegisteredNewHostDescription(host.Guid, host.IpAddress, host.Name,
                    host.OsVersion, host.SerialNumber);
            // Unlike activation and deactivation, a new registration is stored with no user and is
            // not published to Redis.
            await _hostEventWriteRepository.GenerateEvent(host, templateName, templateDescription,
                EventSeverity.Info, ipAddress, null);
        }
    }
}
