/*
 * Turns a schedule execution outcome into the reason text used in host and schedule logs, choosing
 * one HostEventMessageBuilder method for each result value. Some outcomes need extra data: the
 * host-status cases fetch the collector status through HostService, and the firmware-related cases
 * read a "firmwareVersion" entry from the caller's custom data. The fromScheduleLog flag chooses
 * between two message variants. With true, the message is written for the schedule's own log. With
 * false, the message names the schedule for the host's event log.
 */
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.TextTemplates.HostEvents;
using Vallalin.SharedLogic.Services;

namespace Vallalin.SharedLogic.Schedule
{
    public static class ScheduleExecutionResultExtensions
    {
        /// <summary>
        /// Returns null for any result value that has no case below. customData may be null in
        /// every case because each read goes through the null-conditional TryGetValue. schedule and
        /// host are dereferenced only in the cases that use the schedule name or the host model and
        /// serial number.
        /// </summary>
        public static async Task<string> ToLogString(this ScheduleExecutionResult result, HostEventMessageBuilder hostEventMessageBuilder, HostEntity host, ScheduleEntity schedule, HostService hostService, bool fromScheduleLog, Dictionary<object,object> customData)
        {
            string reason = null;

            switch (result)
            {
                case ScheduleExecutionResult.ActionResultSuccess:
                    reason = hostEventMessageBuilder.BuildScheduleActionResultSuccessResultMessage();
                    break;
                case ScheduleExecutionResult.ProfileNotFound:
                    reason = hostEventMessageBuilder.BuildHostScheduleProfileNotFoundResultMessage();
                    break;
                case ScheduleExecutionResult.ActionIsNotSupported:
                    reason = hostEventMessageBuilder.BuildHostScheduleActionIsNotSupportedResultMessage();
                    break;
                case ScheduleExecutionResult.ControlActionIsNotDefined:
                    reason = hostEventMessageBuilder.BuildHostScheduleControlActionIsNotDefinedResultMessage();
                    break;
                case ScheduleExecutionResult.ActionIsNotExecuted:
                    reason = hostEventMessageBuilder.BuildHostScheduleActionIsNotExecutedResultMessage();
                    break;
                case ScheduleExecutionResult.ActionExecutionUnknownError:
                    reason = hostEventMessageBuilder.BuildHostScheduleActionExecutionUnknownErrorResultMessage();
                    break;
                case ScheduleExecutionResult.HostStatusIsNotOk:
                    // This variable is declared in this case section but is also used by the
                    // HostPowerOff section below, because a switch block is a single scope. When
                    // customData is null the lookup is skipped, and when the key is missing
                    // TryGetValue leaves null, so the message gets a null firmware version.
                    object fwType = null;
                    //передаем firmwareVersion из customData
                    customData?.TryGetValue("firmwareVersion", out fwType);
                    // Both branches fetch the same collector status. true builds the variant
                    // without the schedule name, and false passes schedule.Name as well.
                    if (fromScheduleLog)
                    {
                        var hostStatus = await hostService.GetCollectorStatus(host).ConfigureAwait(false);
                        reason = hostEventMessageBuilder.BuildHostScheduleHostStatusIsNotOkResultMessage(hostStatus.Status,
                            fwType?.ToString());
                    }
                    else
                    {
                        var hostStatus = await hostService.GetCollectorStatus(host).ConfigureAwait(false);
                        reason = hostEventMessageBuilder.BuildHostScheduleHostStatusIsNotOkWithScheduleNameResultMessage(
                                                             hostStatus.Status, schedule.Name, fwType?.ToString());
                    }
                    break;
                case ScheduleExecutionResult.HostPowerOff:
                    // This assignment is required for definite assignment. The variable comes from
                    // the previous section, whose initializer does not run on this path, and
                    // TryGetValue is skipped when customData is null.
                    fwType = null;
                    //передаем firmwareVersion из customData
                    customData?.TryGetValue("firmwareVersion", out fwType);
                    if (fromScheduleLog)
                    {
                        var hostStatus = await hostService.GetCollectorStatus(host).ConfigureAwait(false);
                        reason = hostEventMessageBuilder.BuildHostScheduleHostPowerOffResultMessage(hostStatus.Status,
                            fwType?.ToString());
                    }
                    else
                    {
                        var hostStatus = await hostService.GetCollectorStatus(host).ConfigureAwait(false);
                        reason = hostEventMessageBuilder.BuildHostScheduleHostPowerOffWithScheduleNameResultMessage(
                            hostStatus.Status, schedule.Name, fwType?.ToString());
                    }
                    break;
                case ScheduleExecutionResult.FailToSetFwUpdate:
                    reason = hostEventMessageBuilder.BuildHostScheduleFailToSetFwUpdateResultMessage();
                    break;
                case ScheduleExecutionResult.FirmwareUpdateIsInProgress:
                    reason = hostEventMessageBuilder.BuildHostScheduleFirmwareUpdateIsInProgressResultMessage();
                    break;
                case ScheduleExecutionResult.RebootActionIsNotFound:
                    reason = hostEventMessageBuilder.BuildHostScheduleRebootActionIsNotFoundResultMessage();
                    break;
                case ScheduleExecutionResult.FwCheckingRuleFailed:
                    // Unlike the other fixed messages, this one always includes the schedule name,
                    // whatever fromScheduleLog is.
                    reason = hostEventMessageBuilder.BuildHostScheduleFwCheckFailResultMessage(schedule.Name);
                    break;
                case ScheduleExecutionResult.FirmwareUpdateFailed:
                    reason = hostEventMessageBuilder.BuildHostScheduleFirmwareUpdateFailedResultMessage();
                    break;
                case ScheduleExecutionResult.GuidCheckFailedAfterFwUpdate:
                    object fwVersion = null;
                    customData?.TryGetValue("firmwareVersion", out fwVersion);
                    // The schedule-log variant identifies the host by model name and serial
                    // number. The other variant names the schedule instead, because that record is
                    // attached to the host.
                    if (fromScheduleLog)
                    {
                        reason = hostEventMessageBuilder.BuildGuidCheckFailedAfterFwUpdateResultMessage(host.Model.Name, host.SerialNumber, fwVersion?.ToString());
                    }
                    else
                    {
                        reason = hostEventMessageBuilder.BuildGuidCheckFailedAfterFwUpdateWithScheduleNameResultMessage(schedule.Name, fwVersion?.ToString());
                    }
                    break;
                case ScheduleExecutionResult.GuidCheckFailedAfterReboot:
                    // This reset is needed for the same definite-assignment reason as fwType
                    // above, since fwVersion is declared in the previous section.
                    fwVersion = null;
                    customData?.TryGetValue("firmwareVersion", out fwVersion);
                    if (fromScheduleLog)
                    {
                        reason = hostEventMessageBuilder.BuildGuidCheckFailedAfterRebootResultMessage(host.Model.Name, host.SerialNumber, fwVersion?.ToString());
                    }
                    else
                    {
                        reason = hostEventMessageBuilder.BuildGuidCheckFailedAfterRebootWithScheduleNameResultMessage(schedule.Name, fwVersion?.ToString());
                    }
                    break;
            }

            return reason;
        }
    }
}
