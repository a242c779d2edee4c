/*
 * Maps each HostEventTemplate member to the name of the text file that holds its body.
 * HostEventsTemplateRepository.GetTemplate calls ToTemplateFileName and joins the result to the
 * TextTemplates/HostEvents/Templates folder under the application base directory. It then reads
 * that file and caches the text under the member's name with no expiry. A mapped name whose file
 * is absent yields an empty string, while a member with no arm here throws. Adding a template
 * therefore needs an enum member, an arm here and a file with the mapped name.
 */
using System;

namespace Vallalin.Dal.TextTemplates.HostEvents;

/// <summary>
/// Holds no state, so the mapping can be called concurrently as template.ToTemplateFileName().
/// </summary>
public static class HostEventTemplateExtensions
{
    /// <summary>
    /// Returns a bare file name ending in .txt, never a path; the caller supplies the folder. Many
    /// names turn a trailing Short or Full into _Short or _Full, so CollectorFailShort gives
    /// CollectorFail_Short.txt. Others keep the member name unchanged, so HostOkDescription gives
    /// HostOkDescription.txt. Some differ from their member, for example HostSettingsStartSaveShort
    /// gives BuildHostSettingsStartSave_Short.txt. Look up the arm rather than deriving a name.
    /// </summary>
    public static string ToTemplateFileName(this HostEventTemplate template)
    {
        // Arms match by value, so their order does not matter, and each member needs an explicit
        // arm. The discard arm catches any member without one, and any integer cast to the enum
        // that is not a defined member. Its message uses the G format, which prints the member
        // name, or the number for an undefined value. Because GetTemplate calls this inside its
        // cache factory, the NotSupportedException comes out of GetTemplate.
        return template switch
        {
            HostEventTemplate.BlockDescriptionStatusShort => "BlockDescriptionStatus_Short.txt",
            HostEventTemplate.DynamicParameterStatusChangedDuringMonitoringFull =>
                "DynamicParameterStatusChangedDuringMonitoring_Full.txt",
            HostEventTemplate.ReasonOfDynamicParameterWithRangeStatusChanged =>
                "ReasonOfDynamicParameterWithRangeStatusChanged.txt",
            HostEventTemplate.DynamicParameterStatusChangedDuringStartMonitoringFull =>
                "DynamicParameterStatusChangedDuringStartMonitoring_Full.txt",
            HostEventTemplate.StaticParameterStatusChangedDuringMonitoringShort =>
                "StaticParameterStatusChangedDuringMonitoring_Short.txt",
            HostEventTemplate.StaticParameterStatusChangedDuringMonitoringFull =>
                "StaticParameterStatusChangedDuringMonitoring_Full.txt",
            HostEventTemplate.StartMonitoringFull => "StartMonitoring_Full.txt",
            HostEventTemplate.StaticParameterStatusChangedDuringStartMonitoringFull =>
                "StaticParameterStatusChangedDuringStartMonitoring_Full.txt",
            HostEventTemplate.StaticParameterDifferenceFromReferenceConfigurationEliminatedFull =>
                "StaticParameterDifferenceFromReferenceConfigurationEliminated_Full.txt",
            HostEventTemplate.StartMonitoringHostAddedFull => "StartMonitoringHostAdded_Full.txt",
            HostEventTemplate.StartMonitoringHostReturnedFromServiceModelFull =>
                "StartMonitoringHostReturnedFromServiceMode_Full.txt",
            HostEventTemplate.HostStatusIsChangedShort => "HostStatusIsChanged_Short.txt",
            HostEventTemplate.HostStatusIsChangedFull => "HostStatusIsChanged_Full.txt",
            HostEventTemplate.CollectorFailShort => "CollectorFail_Short.txt",
            HostEventTemplate.CollectorFailFull => "CollectorFail_Full.txt",
            HostEventTemplate.StartMonitoringHostBecomeAvailableFull => "StartMonitoringHostBecomeAvailable_Full.txt",
            HostEventTemplate.LicenseLimitationShort => "LicenseLimitation_Short.txt",
            HostEventTemplate.LicenseLimitationFull => "LicenseLimitation_Full.txt",

            HostEventTemplate.HostScheduleFinishedShort => "HostScheduleFinished_Short.txt",
            HostEventTemplate.HostScheduleFinishedFull => "HostScheduleFinished_Full.txt",
            HostEventTemplate.HostScheduleActionResultSuccessResult => "HostScheduleActionResultSuccessResult.txt",
            HostEventTemplate.HostScheduleProfileNotFoundResult => "HostScheduleProfileNotFoundResult.txt",
            HostEventTemplate.HostScheduleActionIsNotSupportedResult =>
                "HostScheduleActionIsNotSupportedResult.txt",
            HostEventTemplate.HostScheduleControlActionIsNotDefinedResult =>
                "HostScheduleControlActionIsNotDefinedResult.txt",
            HostEventTemplate.HostScheduleActionIsNotExecutedResult => "HostScheduleActionIsNotExecutedResult.txt",
            HostEventTemplate.HostScheduleActionExecutionUnknownErrorResult =>
                "HostScheduleActionExecutionUnknownErrorResult.txt",

            HostEventTemplate.AttachJbodShort => "AttachJbod_Short.txt",
            HostEventTemplate.AttachJbodFull => "AttachJbod_Full.txt",
            HostEventTemplate.DetachJbodShort => "DetachJbod_Short.txt",
            HostEventTemplate.DetachJbodFull => "DetachJbod_Full.txt",
            HostEventTemplate.DetachAndDeleteJbodShort => "DetachAndDeleteJbod_Short.txt",
            HostEventTemplate.DetachAndDeleteJbodFull => "DetachAndDeleteJbod_Full.txt",
            HostEventTemplate.InvalidTrayRefFull => "InvalidTrayRef_Full.txt",

            HostEventTemplate.HostStatusShort => "HostStatus_Short.txt",
            HostEventTemplate.HostStatusFull => "HostStatus_Full.txt",
            HostEventTemplate.MessageFromDeviceShort => "MessageFromDevice_Short.txt",
            HostEventTemplate.MessageFromDeviceFull => "MessageFromDevice_Full.txt",

            HostEventTemplate.HostNotConnectedDescription => "HostNotConnectedDescription.txt",
            HostEventTemplate.HostNotAuthorizedDescription => "HostNotAuthorizedDescription.txt",
            HostEventTemplate.HostPowerOffDescription => "HostPowerOffDescription.txt",
            HostEventTemplate.HostServiceModeDescription => "HostServiceModeDescription.txt",
            HostEventTemplate.HostNoCollectorDataDescription => "HostNoCollectorDataDescription.txt",
            HostEventTemplate.HostOkDescription => "HostOkDescription.txt",
            HostEventTemplate.HostWarningDescription => "HostWarningDescription.txt",
            HostEventTemplate.HostCriticalDescription => "HostCriticalDataDescription.txt",
            HostEventTemplate.HostStatusChangedNotificationEmailSubject =>
                "HostStatusChangedNotificationEmailSubject.txt",
            HostEventTemplate.NotificationEmailSubject => "NotificationEmailSubject.txt",
            HostEventTemplate.NotificationEmailBody => "NotificationEmailBody.txt",

            HostEventTemplate.TelegramNotificationText => "TelegramNotificationText.txt",

            HostEventTemplate.StartMonitoringHostAddedShort => "StartMonitoringHostAdded_Short.txt",
            HostEventTemplate.StartMonitoringHostBecomeAvailableShort =>
                "StartMonitoringHostBecomeAvailable_Short.txt",
            HostEventTemplate.StartMonitoringHostReturnedFromServiceModeShort =>
                "StartMonitoringHostReturnedFromServiceMode_Short.txt",
            HostEventTemplate.StartMonitoringShort => "StartMonitoring_Short.txt",

            HostEventTemplate.FirmwareUpdateStartedShort => "FirmwareUpdateStarted_Short.txt",
            HostEventTemplate.FirmwareUpdateStartedFull => "FirmwareUpdateStarted_Full.txt",
            HostEventTemplate.FirmwareUpdateEndedShort => "FirmwareUpdateEnded_Short.txt",
            HostEventTemplate.FirmwareUpdateEndedOkFull => "FirmwareUpdateEndedOk_Full.txt",
            HostEventTemplate.FirmwareUpdateEndedFailFull => "FirmwareUpdateEndedFail_Full.txt",
            HostEventTemplate.FirmwareUpdateEndedInterruptedFull => "FirmwareUpdateEndedInterrupted_Full.txt",

            HostEventTemplate.SoftwareAddedShort => "SoftwareAdded_Short.txt",
            HostEventTemplate.SoftwareAddedFull => "SoftwareAdded_Full.txt",
            HostEventTemplate.SoftwareDeletedShort => "SoftwareDeleted_Short.txt",
            HostEventTemplate.SoftwareDeletedFull => "SoftwareDeleted_Full.txt",

            HostEventTemplate.HostScheduleHostStatusIsNotOkResult => "HostScheduleHostStatusIsNotOkResult.txt",
            HostEventTemplate.HostScheduleHostStatusIsNotOkResultWithScheduleName =>
                "HostScheduleHostStatusIsNotOkResultWithScheduleName.txt",
            HostEventTemplate.HostScheduleHostPowerOffResult => "HostScheduleHostPowerOffResult.txt",
            HostEventTemplate.HostScheduleHostPowerOffResultWithScheduleName =>
                "HostScheduleHostPowerOffResultWithScheduleName.txt",
            HostEventTemplate.HostScheduleFailToSetFwUpdateResult => "HostScheduleFailToFwUpdateResult.txt",
            HostEventTemplate.HostScheduleFirmwareUpdateIsInProgressResult =>
                "HostScheduleFirmwareUpdateIsInProgressResult.txt",
            HostEventTemplate.HostScheduleProfileChangedShort => "HostScheduleProfileChanged_Short.txt",
            HostEventTemplate.HostScheduleProfileChangedFull => "HostScheduleProfileChanged_Full.txt",
            HostEventTemplate.HostScheduleFwCheckShort => "HostScheduleFwCheck_Short.txt",
            HostEventTemplate.HostScheduleFwCheckOkFull => "HostScheduleFwCheckOk_Full.txt",
            HostEventTemplate.HostScheduleFwCheckFailResult => "HostScheduleFwCheckFailResult.txt",
            HostEventTemplate.HostScheduleRebootActionIsNotFoundResult =>
                "HostScheduleRebootActionIsNotFoundResult.txt",
            HostEventTemplate.HostScheduleFirmwareUpdateFailedResult => "HostScheduleFirmwareUpdateFailedResult.txt",

            HostEventTemplate.NotificationAlertEmailSubject => "NotificationAlertEmailSubject.txt",

            HostEventTemplate.HostSettingsStartSaveShort => "BuildHostSettingsStartSave_Short.txt",
            HostEventTemplate.HostSettingsStartSaveFull => "BuildHostSettingsStartSave_Full.txt",
            HostEventTemplate.HostSettingsSavedInRemoteStorageShort => "HostSettingsSavedInRemoteStorage_Short.txt",
            HostEventTemplate.HostSettingsSavedInRemoteStorageFull => "HostSettingsSavedInRemoteStorage_Full.txt",
            HostEventTemplate.HostSettingsSavedInLocalStorageShort => "HostSettingsSavedInLocalStorage_Short.txt",
            HostEventTemplate.HostSettingsSavedInLocalStorageFull => "HostSettingsSavedInLocalStorage_Full.txt",
            HostEventTemplate.HostSettingsSaveErrorShort => "HostSettingsSaveError_Short.txt",
            HostEventTemplate.HostSettingsSaveErrorFull => "HostSettingsSaveError_Full.txt",

            HostEventTemplate.HostSettingsStartApplyShort => "HostSettingsStartApply_Short.txt",
            HostEventTemplate.HostSettingsStartApplyFull => "HostSettingsStartApply_Full.txt",
            HostEventTemplate.HostSettingsApplyErrorShort => "HostSettingsApplyError_Short.txt",
            HostEventTemplate.HostSettingsApplyErrorFull => "HostSettingsApplyError_Full.txt",
            HostEventTemplate.HostSettingsApplyOkShort => "HostSettingsApplyOk_Short.txt",
            HostEventTemplate.HostSettingsApplyOkFull => "HostSettingsApplyOk_Full.txt",

            HostEventTemplate.TrackHostReferenceConfigurationChangedShort =>
                "TrackHostReferenceConfigurationChanged_Short.txt",
            HostEventTemplate.TrackHostReferenceConfigurationTurnedOffFull =>
                "TrackHostReferenceConfigurationTurnedOff_Full.txt",
            HostEventTemplate.TrackHostReferenceConfigurationTurnedOnFull =>
                "TrackHostReferenceConfigurationTurnedOn_Full.txt",

            HostEventTemplate.HostSchedulePerHostStartedShort => "HostSchedulePerHostStarted_Short.txt",
            HostEventTemplate.HostSchedulePerHostStartedFull => "HostSchedulePerHostStarted_Full.txt",
            HostEventTemplate.HostSchedulePerHostStartedImmediatelyFull => "HostSchedulePerHostStartedImmediately_Full.txt",

            HostEventTemplate.HostFwUpdateDescription => "HostFwUpdateDescription.txt",

            HostEventTemplate.HostMovedToFwUpdate => "HostMovedToFwUpdate.txt",
            HostEventTemplate.HostMovedToFwUpdateBySchedule => "HostMovedToFwUpdateBySchedule.txt",
            HostEventTemplate.ScheduleHostMovedToFwUpdateShort => "ScheduleHostMovedToFwUpdate_Short.txt",
            HostEventTemplate.ScheduleHostMovedToFwUpdateFull => "ScheduleHostMovedToFwUpdate_Full.txt",
            HostEventTemplate.HostFailedToMoveToFwUpdateShort => "HostFailedToMoveToFwUpdate_Short.txt",
            HostEventTemplate.HostFailedToMoveToFwUpdateFull => "HostFailedToMoveToFwUpdate_Full.txt",
            HostEventTemplate.FirmwareUpdateEndedOkWithScheduleFull => "FirmwareUpdateEndedOkWithSchedule_Full.txt",
            HostEventTemplate.FirmwareUpdateEndedFailWithScheduleFull => "FirmwareUpdateEndedFailWithSchedule_Full.txt",
            HostEventTemplate.GuidCheckFailedAfterFwUpdate => "GuidCheckFailedAfterFwUpdate.txt",
            HostEventTemplate.GuidCheckFailedAfterFwUpdateWithScheduleName =>
                "GuidCheckFailedAfterFwUpdateWithScheduleName.txt",
            HostEventTemplate.GuidCheckFailedAfterReboot => "GuidCheckFailedAfterReboot.txt",
            HostEventTemplate.GuidCheckFailedAfterRebootWithScheduleName =>
                "GuidCheckFailedAfterRebootWithScheduleName.txt",
            HostEventTemplate.GuidCheckFailedShort => "GuidCheckFailed_Short.txt",
            HostEventTemplate.GuidCheckFailedAfterRebootFull => "GuidCheckFailedAfterReboot_Full.txt",
            HostEventTemplate.GuidCheckFailedAfterFwUpdateFull => "GuidCheckFailedAfterFwUpdate_Full.txt",
            HostEventTemplate.HostFwCheckOkFull => "HostFwCheckOk_Full.txt",
            HostEventTemplate.HostFwCheckFailFull => "HostFwCheckFail_Full.txt",
            HostEventTemplate.HostProfileChangedAfterFwUpdateFull => "HostProfileChangedAfterFwUpdate_Full.txt",
            HostEventTemplate.HostScheduleProfileChangedAfterFwUpdateFull =>
                "HostScheduleProfileChangedAfterFwUpdate_Full.txt",
            HostEventTemplate.HostServiceModeDueToGuidChangedDescription =>
                "HostServiceModeDueToGuidChangedDescription.txt",
            HostEventTemplate.HostServiceModeDueToFwUpdateFailedDescription =>
                "HostServiceModeDueToFwUpdateFailedDescription.txt",
            HostEventTemplate.HostServiceModeDueToFwUpdateInterruptedDescription =>
                "HostServiceModeDueToFwUpdateInterruptedDescription.txt",
            HostEventTemplate.HostStatusOffline => "HostStatusOffline.txt",
            HostEventTemplate.HostStatusRegistered => "HostStatusRegistered.txt",
            HostEventTemplate.HostStatusOnline => "HostStatusOnline.txt",
            HostEventTemplate.HostStatusRestoring => "HostStatusRestoring.txt",
            HostEventTemplate.ChangeStatusDescription => "ChangeStatusDescription.txt",
            HostEventTemplate.ChangeParametersName => "ChangeParametersName.txt",
            HostEventTemplate.RegisteredActivationHostName => "RegisteredActivationHostName.txt",
            HostEventTemplate.RegisteredActivationHostDescription => "RegisteredActivationHostDescription.txt",
            HostEventTemplate.RegisteredDeactivationHostName => "RegisteredDeactivationHostName.txt",
            HostEventTemplate.RegisteredDeactivationHostDescription => "RegisteredDeactivationHostDescription.txt",
            HostEventTemplate.RegisteredNewHostName => "RegisteredNewHostName.txt",
            HostEventTemplate.RegisteredNewHostDescription => "RegisteredNewHostDescription.txt",
            HostEventTemplate.HostBiosSettingsUpdatedName => "HostBiosSettingsUpdatedName.txt",
            HostEventTemplate.HostBiosSettingsUpdatedDescription => "HostBiosSettingsUpdatedDescription.txt",
            HostEventTemplate.ConfigurationDeviationEventDescription => "ConfigurationDeviationEventDescription.txt",
            HostEventTemplate.ConfigurationRestoreEventDescription => "ConfigurationRestoreEventDescription.txt",
            HostEventTemplate.OutOfRangeEventDescription => "OutOfRangeEventDescription.txt",
            HostEventTemplate.RestoreToRangeEventDescription => "RestoreToRangeEventDescription.txt",
            _ => throw new NotSupportedException($"Template {template:G} is not supported")
        };
    }
}
