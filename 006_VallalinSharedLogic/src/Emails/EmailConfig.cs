/*
 * Reads e-mail timing and retry settings from AppSettings once, when the type is initialized. Each
 * missing key falls back to a default: send every 60 seconds, delete every 24 hours, 5 tries, 24
 * hours to send and 720 hours to delete. A present but non-integer value makes int.Parse throw
 * during type initialization, so the first access to any property fails. The public properties
 * copy these values into nullable fields on first read.
 */
using System;
using System.Configuration;

namespace Vallalin.SharedLogic.Emails;

public static class EmailConfig
{
    public static int TimerSendIntervalInSeconds => _timerSendIntervalInSeconds ??= TimerSendIntervalInSecondsValue;
    public static int SendTryCount => _sendTryCount ??= SendTryCountValue;
    public static TimeSpan CreateDateTimeoutToBeSentInHours => _createDateTimeoutToBeSentInHours ??= CreateDateTimeoutToBeSentInHoursValue;
    public static TimeSpan CreateDateTimeoutToBeDeletedInHours => _createDateTimeoutToBeDeletedInHours ??= CreateDateTimeoutToBeDeletedInHoursValue;
    public static int TimerDeleteIntervalInHours => _timerDeleteIntervalInHours ??= TimerDeleteIntervalInHoursValue;

    private static readonly int TimerSendIntervalInSecondsValue = ConfigurationManager.AppSettings["EmailTimerSendIntervalInSeconds"] != null ? int.Parse(ConfigurationManager.AppSettings["EmailTimerSendIntervalInSeconds"]) : 60;
    private static readonly int TimerDeleteIntervalInHoursValue = ConfigurationManager.AppSettings["EmailTimerDeleteIntervalInHours"] != null ? int.Parse(ConfigurationManager.AppSettings["EmailTimerDeleteIntervalInHours"]) : 24;
    private static readonly int SendTryCountValue = ConfigurationManager.AppSettings["EmailSendTryCount"] != null ? int.Parse(ConfigurationManager.AppSettings["EmailSendTryCount"]) : 5;

    /// <summary>
    /// Both age windows accept whole hours only: "48" becomes a 48-hour TimeSpan.
    /// </summary>
    private static readonly TimeSpan CreateDateTimeoutToBeSentInHoursValue = ConfigurationManager.AppSettings["CreateDateTimeoutToBeSentInHours"] != null ? TimeSpan.FromHours(int.Parse(ConfigurationManager.AppSettings["CreateDateTimeoutToBeSentInHours"])) : TimeSpan.FromHours(24);
    private static readonly TimeSpan CreateDateTimeoutToBeDeletedInHoursValue = ConfigurationManager.AppSettings["CreateDateTimeoutToBeDeletedInHours"] != null ? TimeSpan.FromHours(int.Parse(ConfigurationManager.AppSettings["CreateDateTimeoutToBeDeletedInHours"])) : TimeSpan.FromHours(720);
    private static int? _timerSendIntervalInSeconds;
    private static int? _timerDeleteIntervalInHours;
    private static int? _sendTryCount;
    private static TimeSpan? _createDateTimeoutToBeSentInHours;
    private static TimeSpan? _createDateTimeoutToBeDeletedInHours;
}
