/*
 * Maps event codes to the names of the template text files read by SystemEventTemplateRepository,
 * and defines the name/description pair that SystemEventMessageBuilder returns. SystemEventCode
 * members map to a name file and usually a description file, with Select choosing between them by
 * the requested template. The date/time, license activation and data lifetime enums each map a
 * member to one file. A member missing from any of the four switches raises NotSupportedException,
 * which reaches callers of the repository and the builder.
 */
using System;
using Vallalin.Common.Enums;

namespace Vallalin.Dal.TextTemplates.SystemEvents
{
    /// <summary>
    /// Internal, so these lookups are visible only inside this assembly. The repository calls them
    /// from its cache loaders, so a new enum member needs an arm here as well as its text file in
    /// the templates folder.
    /// </summary>
    internal static class SystemEventCodeExtensions
    {
        /// <summary>
        /// Files follow the pattern member name plus _Name.txt or _Description.txt: SmtpFail with
        /// the Description template gives "SmtpFail_Description.txt".
        /// </summary>
        public static string ToTemplateFileName(this SystemEventCode code, SystemEventTemplate template)
        {
            // DateTimeChanged, LicenseActivated and DataLifetimeChanged pass no description file,
            // so asking them for a description throws. MobileHostCommandsDisabled and
            // MobileHostCommandsEnabled share "MobileHostCommandsChanged_Name.txt" but keep
            // separate description files.
            return code switch
            {
                SystemEventCode.SmtpFail => Select(template, "SmtpFail_Name.txt", "SmtpFail_Description.txt"),
                SystemEventCode.SmtpRestore => Select(template, "SmtpRestore_Name.txt", "SmtpRestore_Description.txt"),
                SystemEventCode.EmailSendingStopped => Select(template, "EmailSendingStopped_Name.txt", "EmailSendingStopped_Description.txt"),
                SystemEventCode.EmailSendingResumed => Select(template, "EmailSendingResumed_Name.txt", "EmailSendingResumed_Description.txt"),
                SystemEventCode.SmtpDisabled => Select(template, "SmtpDisabled_Name.txt", "SmtpDisabled_Description.txt"),
                SystemEventCode.SmtpEnabled => Select(template, "SmtpEnabled_Name.txt", "SmtpEnabled_Description.txt"),
                SystemEventCode.TelegramFail => Select(template, "TelegramFail_Name.txt", "TelegramFail_Description.txt"),
                SystemEventCode.TelegramRestore => Select(template, "TelegramRestore_Name.txt", "TelegramRestore_Description.txt"),
                SystemEventCode.TelegramEnabled => Select(template, "TelegramEnabled_Name.txt", "TelegramEnabled_Description.txt"),
                SystemEventCode.TelegramDisabled => Select(template, "TelegramDisabled_Name.txt", "TelegramDisabled_Description.txt"),
                SystemEventCode.LowFreeDiskSpace => Select(template, "LowFreeDiskSpace_Name.txt", "LowFreeDiskSpace_Description.txt"),
                SystemEventCode.HighFreeDiskSpace => Select(template, "HighFreeDiskSpace_Name.txt", "HighFreeDiskSpace_Description.txt"),
                SystemEventCode.DateTimeChanged => Select(template, "DateTimeChanged_Name.txt"),
                SystemEventCode.DeviceModelUpdated => Select(template, "DeviceModelUpdated_Name.txt", "DeviceModelUpdated_Description.txt"),
                SystemEventCode.CollectorStarted => Select(template, "CollectorStarted_Name.txt", "CollectorStarted_Description.txt"),
                SystemEventCode.LicenseActivated => Select(template, "LicenseActivated_Name.txt"),
                SystemEventCode.LicenseDeleted => Select(template, "LicenseDeleted_Name.txt", "LicenseDeleted_Description.txt"),
                SystemEventCode.LicenseAboutToBeExpired => Select(template, "LicenseAboutToBeExpired_Name.txt", "LicenseAboutToBeExpired_Description.txt"),
                SystemEventCode.LicenseExpired => Select(template, "LicenseExpired_Name.txt", "LicenseExpired_Description.txt"),
                SystemEventCode.NotificationAlertEnabled => Select(template, "NotificationAlertEnabled_Name.txt", "NotificationAlertEnabled_Description.txt"),
                SystemEventCode.NotificationAlertDisabled => Select(template, "NotificationAlertDisabled_Name.txt", "NotificationAlertDisabled_Description.txt"),
                SystemEventCode.BackupDzbackup => Select(template, "BackupDzbackup_Name.txt", "BackupDzbackup_Description.txt"),
                SystemEventCode.BackupXlsxbackup => Select(template, "BackupXlsxbackup_Name.txt", "BackupXlsxbackup_Description.txt"),
                SystemEventCode.RestoreDzbackup => Select(template, "RestoreDzbackup_Name.txt", "RestoreDzbackup_Description.txt"),
                SystemEventCode.RestoreXlsx => Select(template, "RestoreXlsx_Name.txt", "RestoreXlsx_Description.txt"),
                SystemEventCode.DataLifetimeChanged => Select(template, "DataLifetimeChanged_Name.txt"),
                SystemEventCode.MobileHostCommandsDisabled => Select(template, "MobileHostCommandsChanged_Name.txt", "MobileHostCommandsDisabled_Description.txt"),
                SystemEventCode.MobileHostCommandsEnabled => Select(template, "MobileHostCommandsChanged_Name.txt", "MobileHostCommandsEnabled_Description.txt"),
                SystemEventCode.TelegramSendingStopped => Select(template, "TelegramSendingStopped_Name.txt", "TelegramSendingStopped_Description.txt"),
                SystemEventCode.TelegramSendingResumed => Select(template, "TelegramSendingResumed_Name.txt", "TelegramSendingResumed_Description.txt"),
                SystemEventCode.WarrantySynchronizationEnabled => Select(template, "WarrantySynchronizationEnabled_Name.txt", "WarrantySynchronizationEnabled_Description.txt"),
                SystemEventCode.WarrantySynchronizationDisabled => Select(template, "WarrantySynchronizationDisabled_Name.txt", "WarrantySynchronizationDisabled_Description.txt"),
                SystemEventCode.ServerCertificateInstalled => Select(template, "ServerCertificateInstalled_Name.txt", "ServerCertificateInstalled_Description.txt"),
                SystemEventCode.HostSettingsRemoteStorageEnabled => Select(template, "HostSettingsRemoteStorageEnabled_Name.txt", "HostSettingsRemoteStorageEnabled_Description.txt"),
                SystemEventCode.HostSettingsRemoteStorageDisabled => Select(template, "HostSettingsRemoteStorageDisabled_Name.txt", "HostSettingsRemoteStorageDisabled_Description.txt"),
                SystemEventCode.DynamicCompensationSettingsChanged => Select(template, "DynamicCompensationSettingsChanged_Name.txt", "DynamicCompensationSettingsChanged_Description.txt"),
                _ => throw new NotSupportedException()
            };
        }

        /// <summary>
        /// Maps a template kind to one of the two given file names. The optional descriptionFile
        /// defaults to null for codes that have only a name.
        /// </summary>
        private static string Select(SystemEventTemplate template, string nameFile, string? descriptionFile = null)
        {
            switch (template)
            {
                case SystemEventTemplate.Name:
                    return nameFile;
                // The guard sends a Description request with no description file to the default
                // branch. So Select(Description, "DateTimeChanged_Name.txt") throws
                // NotSupportedException instead of returning null, which would otherwise reach
                // Path.Combine in the repository.
                case SystemEventTemplate.Description when descriptionFile != null:
                    return descriptionFile;
                // Also catches any SystemEventTemplate value other than Name and Description.
                default:
                    throw new NotSupportedException();
            }
        }
        
        /// <summary>
        /// Each of the five date/time members maps to its own name plus .txt, e.g. NtpServerOn to
        /// "NtpServerOn.txt". The repository caches that text under the bare member name.
        /// </summary>
        public static string ToTemplateFileName(this SystemEventDateTimeCode code)
        {
            return code switch
            {
                SystemEventDateTimeCode.TimezoneChanged => "TimezoneChanged.txt",
                SystemEventDateTimeCode.NtpServerOff => "NtpServerOff.txt",
                SystemEventDateTimeCode.NtpServerOn => "NtpServerOn.txt",
                SystemEventDateTimeCode.NtpServerChanged => "NtpServerChanged.txt",
                SystemEventDateTimeCode.TimeChanged => "TimeChanged.txt",
                _ => throw new NotSupportedException()
            };
        }
        
        /// <summary>
        /// License activation members map the same way, member name plus .txt, with no
        /// name/description split.
        /// </summary>
        public static string ToTemplateFileName(this SystemEventLicenseActivationCode code)
        {
            return code switch
            {
                SystemEventLicenseActivationCode.AddNewLicense => "AddNewLicense.txt",
                SystemEventLicenseActivationCode.AddAdditionalLicense => "AddAdditionalLicense.txt",
                SystemEventLicenseActivationCode.ReplaceLicense => "ReplaceLicense.txt",
                SystemEventLicenseActivationCode.LicenseInfo => "LicenseInfo.txt",
                _ => throw new NotSupportedException()
            };
        }
        
        /// <summary>
        /// Data lifetime members also map to member name plus .txt.
        /// MobileHostCommandsDisabledChanged here is a member of this enum and uses its own file,
        /// not the MobileHostCommands files of SystemEventCode.
        /// </summary>
        public static string ToTemplateFileName(this SystemEventDataLifetimeChanged code)
        {
            return code switch
            {
                SystemEventDataLifetimeChanged.SystemLogLifetimeChanged => "SystemLogLifetimeChanged.txt",
                SystemEventDataLifetimeChanged.HostEventLifetimeChanged => "HostEventLifetimeChanged.txt",
                SystemEventDataLifetimeChanged.HostHistoricalDataLifetimeChanged => "HostHistoricalDataLifetimeChanged.txt",
                SystemEventDataLifetimeChanged.MobileHostCommandsDisabledChanged => "MobileHostCommandsDisabledChanged.txt",
                _ => throw new NotSupportedException()
            };
        }
    }
    
    /// <summary>
    /// An immutable pair: both properties are get-only and set only in the constructor. As built by
    /// SystemEventMessageBuilder, Name is the filled name template. Description is either the
    /// filled description template or the joined lines, and either may be empty when a template
    /// file is missing.
    /// </summary>
    public class SystemEventMessage
    {
        public string Name { get;}
        public string Description { get;}
        /// <summary>
        /// Stores the arguments as given, with no null or empty check.
        /// </summary>
        public SystemEventMessage(string name, string description)
        {
            Name = name;
            Description = description;
        }
    }
}
