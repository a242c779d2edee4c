namespace Vallalin.Common.Enums;

/// <summary>
/// Values are implicit positions, so inserting or reordering members changes the stored numbers.
/// Add new codes only at the end.
/// </summary>
public enum SystemEventCode
{
    SmtpFail,
    SmtpRestore,
    EmailSendingStopped,
    EmailSendingResumed,
    SmtpDisabled,
    SmtpEnabled,
    TelegramFail,
    TelegramRestore,
    TelegramEnabled,
    TelegramDisabled,
    LowFreeDiskSpace,
    HighFreeDiskSpace,
    DateTimeChanged,
    DeviceModelUpdated,
    CollectorStarted,
    LicenseActivated,
    LicensedDeleted,
    LicenseAboutToBeExpired,
    LicenseExpired,
    NotificationAlertEnabled,
    NotificationAlertDisabled,
    BackupDzbackup,
    BackupXlsxbackup,
    RestoreDzbackup,
    RestoreXlsx,
    DataLifetimeChanged,
    TelegramSendingStopped,
    TelegramSendingResumed,
    WarrantySynchronizationEnabled,
    WarrantySynchronizationDisabled
}
