/*
 * Writes a schedule's event log entries at four points of a run: start, each host's start, each
 * host's finish, and the end. The constructor subscribes all four handlers to the engine. Each
 * handler formats a short and a full description and passes them to ScheduleEventService.Create
 * along with the schedule id. Finish entries get their per-host reason text from ToLogString with
 * fromScheduleLog set to true, which picks the variants that identify hosts. Start entries carry
 * no status. Finish entries carry the result status, and per-host entries also carry the host's
 * device time.
 */
using System.Text;
using Vallalin.Common.Enums;
using Vallalin.Common.Threading;
using Vallalin.Dal.Extensions;
using Vallalin.Dal.TextTemplates.HostEvents;
using Vallalin.SharedLogic.Schedule.Events;
using Vallalin.SharedLogic.Schedule.Services;
using Vallalin.SharedLogic.Services;

namespace Vallalin.SharedLogic.Schedule
{
    public class ScheduleLogger
    {
        private readonly ScheduleEventService _scheduleEventService;
        private readonly HostEventMessageBuilder _hostEventMessageBuilder;
        private readonly HostService _hostService;
        public ScheduleLogger(SchedulesEngine schedulesEngine,
                              ScheduleEventService scheduleEventService,
                              HostEventMessageBuilder hostEventMessageBuilder, HostService hostService)
        {
            _scheduleEventService = scheduleEventService;
            _hostEventMessageBuilder = hostEventMessageBuilder;
            _hostService = hostService;

            schedulesEngine.ScheduleExecutionStarted += OnScheduleExecutionStarted;
            schedulesEngine.ScheduleExecutionPerHostStarted += OnScheduleExecutionPerHostStarted;
            schedulesEngine.ScheduleExecutionPerHostFinished += OnScheduleExecutionPerHostFinished;
            schedulesEngine.ScheduleExecutionFinished += OnScheduleExecutionFinished;

        }
        private Task OnScheduleExecutionStarted(ScheduleExecutionStartedEventArg arg)
        {
            string shortDescription = $"Старт выполнения задачи.";
            StringBuilder sb = new StringBuilder();
            
            // ExecuteImmediately marks a forced run, and only the wording of the first line
            // changes.
            if (arg.Schedule.ExecuteImmediately)
            {
                sb.Append($"Форсированный старт выполнения задачи {arg.Schedule.Name}.");
            }
            else
            {
                sb.Append($"Старт выполнения задачи {arg.Schedule.Name}.");
            }
            
            sb.Append(Environment.NewLine);
            sb.Append($"Команда: {arg.Schedule.Command}.");
            sb.Append(Environment.NewLine);
            sb.Append("Устройства: ");
            // Hosts are joined with a comma and no space. For example, ids 5 and 7 with models A
            // and B give "[5] A,[7] B".
            sb.Append(string.Join(',', arg.Schedule.Hosts.Select(x => $"[{x.Id}] {x.Model.Name}")));
            sb.Append(".");
            return _scheduleEventService.Create(shortDescription, sb.ToString(), arg.Schedule.Id,
                statusOverride: null, deviceTime: null, attachmentId: null);
        }

        private Task OnScheduleExecutionPerHostStarted(ScheduleExecutionPerHostStartedEventArg arg)
        {
            var shortDescription = _hostEventMessageBuilder.BuildHostSchedulePerHostStartedShortMessage(
                arg.Host.Model.Name, arg.Host.SerialNumber);
            // Both variants list every host of the schedule as "model serial", not only arg.Host.
            // Only the template differs for a forced run.
            var fullDescription = arg.Schedule.ExecuteImmediately
                                      ? _hostEventMessageBuilder.BuildHostSchedulePerHostStartedImmediatelyFullMessage(
                                          arg.Schedule.Name, arg.Schedule.Command,
                                          string.Join(",",
                                                      arg.Schedule.Hosts.Select(x =>
                                                                                    x.Model.Name + " " +
                                                                                    x.SerialNumber)))
                                      : _hostEventMessageBuilder.BuildHostSchedulePerHostStartedFullMessage(
                                          arg.Schedule.Name, arg.Schedule.Command,
                                          string.Join(",",
                                                      arg.Schedule.Hosts.Select(x =>
                                                                                    x.Model.Name + " " +
                                                                                    x.SerialNumber)));

            // statusOverride is null, so a start entry carries no status, only the device time of
            // the host being started.
            return _scheduleEventService.Create(shortDescription, fullDescription, arg.Schedule.Id,
                statusOverride: null, deviceTime: arg.Host.GetDeviceTime(DateTime.Now), attachmentId: null);
        }

        private async Task OnScheduleExecutionPerHostFinished(ScheduleExecutionPerHostFinishedEventArg arg)
        {
            string shortDescription =
                $"Окончание выполнения задачи {arg.Result.Host.Model.Name} {arg.Result.Host.SerialNumber}.";
            // The per-host CustomData is passed here, so a firmware version can appear in the
            // reason text.
            string description =
                    $"[{arg.Result.Host.Id}] {arg.Result.Host.Model.Name} - {await arg.Result.Result.ToLogString(_hostEventMessageBuilder, arg.Result.Host, arg.Schedule, _hostService, true, arg.Result.CustomData).ConfigureAwait(false)}";

            await _scheduleEventService.Create(shortDescription, description, arg.Schedule.Id,
                arg.Result.Status, arg.Result.Host.GetDeviceTime(DateTime.Now), attachmentId: arg.Result.AttachmentId).ConfigureAwait(false);
        }

        private async Task OnScheduleExecutionFinished(ScheduleExecutionFinishedEventArg arg)
        {
            string shortDescription =
                $"Окончание выполнения задачи.";
            StringBuilder sb = new StringBuilder();
            sb.Append($"Окончание выполнения задачи {arg.Schedule.Name}.");
            sb.Append(Environment.NewLine);
            // The G format writes the enum member name, or the number if the value has no named
            // member.
            sb.Append($"Статус: {arg.Status:G}.");
            sb.Append(Environment.NewLine);
            sb.Append($"Команда: {arg.Schedule.Command}.");
            sb.Append(Environment.NewLine);
            sb.Append("Устройства: ");
            // Each host line reads "[id] model - status - reason". customData is null here, so
            // reasons that include a firmware version get null for it, unlike the per-host finish
            // entry. ToLogString may query HostService for host status, and these calls go through
            // SelectAsync with Environment.ProcessorCount as an argument.
            sb.Append(string.Join(',',await arg.HostResults.SelectAsync(async x => $"[{x.Host.Id}] {x.Host.Model.Name} - {x.Status:G} - {await x.Result.ToLogString(_hostEventMessageBuilder, x.Host, arg.Schedule, _hostService, true, null).ConfigureAwait(false)}", Environment.ProcessorCount).ConfigureAwait(false)));

            // arg.Status fills the statusOverride parameter, so the final entry carries the
            // overall run status.
            await _scheduleEventService.Create(shortDescription, sb.ToString(), arg.Schedule.Id,
                arg.Status, deviceTime: null, attachmentId: null).ConfigureAwait(false);

        }
    }
}
