/*
 * Records each finished per-host schedule execution as a host event and pushes it to subscribers.
 * The constructor subscribes to the engine's per-host finished event. The handler builds the event
 * text from the execution result and stores it through the repository. Only after that does it
 * send a subscription notification carrying the same sensor, message and creation date.
 */
using Vallalin.Common.ApiModels.Host;
using Vallalin.Common.Enums;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Extensions;
using Vallalin.Dal.Repositories.HostEvent;
using Vallalin.Dal.TextTemplates.HostEvents;
using Vallalin.SharedLogic.Schedule.Events;
using Vallalin.SharedLogic.Services;
using Vallalin.SharedLogic.Services.SubscriptionNotification;

namespace Vallalin.SharedLogic.Schedule
{
    public class ScheduleHostLogger
    {
        private readonly HostEventRepository _hostEventRepository;
        private readonly HostEventMessageBuilder _hostEventMessageBuilder;
        private readonly SubscriptionRedisNotificationService _subscriptionRedisNotificationService;
        private readonly HostService _hostService;
        public ScheduleHostLogger(SchedulesEngine schedulesEngine, HostEventRepository hostEventRepository,
                                  HostEventMessageBuilder hostEventMessageBuilder,
                                  SubscriptionRedisNotificationService subscriptionRedisNotificationService,
                                  HostService hostService)
        {
            _hostEventRepository = hostEventRepository;
            _hostEventMessageBuilder = hostEventMessageBuilder;
            _subscriptionRedisNotificationService = subscriptionRedisNotificationService;
            _hostService = hostService;

            schedulesEngine.ScheduleExecutionPerHostFinished += OnScheduleExecutionPerHostFinished;
        }

        private async Task OnScheduleExecutionPerHostFinished(ScheduleExecutionPerHostFinishedEventArg arg)
        {
            HostEventEntity hostEvent = new HostEventEntity();

            hostEvent.Host = arg.Result.Host;
            hostEvent.CreateDate = DateTime.UtcNow;
            // CreateDate is in UTC, while HostDate converts the server's local time to the
            // device's clock through GetDeviceTime.
            hostEvent.HostDate = arg.Result.Host.GetDeviceTime(DateTime.Now);
            hostEvent.HostStatus = GetHostStatus(arg.Result.Status);
            hostEvent.Sensor = _hostEventMessageBuilder.BuildHostScheduleFinishedShortMessage(arg.Schedule.Name);
            // Passing fromScheduleLog as false selects the reason variants that name the schedule.
            // This is needed because this record belongs to the host, not to the schedule.
            hostEvent.Message = _hostEventMessageBuilder.BuildHostScheduleFinishedFullMessage(arg.Schedule.Name, arg.Schedule.Command, await arg.Result.Result.ToLogString(_hostEventMessageBuilder, arg.Result.Host,
                arg.Schedule,
                _hostService, false, arg.Result.CustomData).ConfigureAwait(false));
            hostEvent.AttachmentId = arg.Result.AttachmentId;
            await _hostEventRepository.Create(hostEvent);

            // The notification is sent only after Create completes, so if the insert throws, no
            // notification goes out.
            _subscriptionRedisNotificationService.Notify(new SubscriptionEventArgs(arg.Result.Host.Id, SubscriptionEvents.Schedule, hostEvent.Sensor, hostEvent.Message, hostEvent.CreateDate));
        }

        private int GetHostStatus(ScheduleStatus resultStatus)
        {
            // Any ScheduleStatus other than the three below maps to HostEvents.Unknown. The value
            // is stored on the event as an int.
            int status = (int)HostEvents.Unknown;

            switch (resultStatus)
            {
                case ScheduleStatus.Success:
                    status = (int)HostEvents.UpdateSuccess;
                    break;
                case ScheduleStatus.PartialFailed:
                    status = (int)HostEvents.UpdatePartialFailed;
                    break;
                case ScheduleStatus.Failed:
                    status = (int)HostEvents.UpdateFailed;
                    break;
            }

            return status;
        }
    }
}
