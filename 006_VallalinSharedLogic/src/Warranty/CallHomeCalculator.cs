/*
 * Decides for one host whether Call Home and the warranty information are enabled, and gives the
 * reason text shown when one is not. CalculateCallHomeEnabled first runs CheckDisabledReasons for
 * the environment-wide and per-device preconditions. It then walks a fixed chain of checks on the
 * stored warranty, notification settings, support license and warranty plan, returning at the
 * first one that fails. The two constant texts are written into stale warranty records by the
 * synchronization service and read back here through the not-up-to-date branch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vallalin.Common.ApiModels;
using Vallalin.Common.Enums;
using Vallalin.Common.Profile;
using Vallalin.Dal.DB.Entities;
using Vallalin.SharedLogic.Types;

namespace Vallalin.SharedLogic.Warranty;

/// <summary>
/// Carries a Call Home flag and reason alongside a warranty flag and reason; a reason is null when
/// its flag is true.
/// </summary>
public class CallHomeCalculationResult
{
    public bool CallHomeEnabled { get; }
    public string CallHomeDisabledReason { get; }

    public string WarrantyDisabledReason { get; set; }
    public bool WarrantyEnabled { get; set; }

    public CallHomeCalculationResult(bool callHomeEnabled, string callHomeDisabledReason, bool warrantyEnabled,
        string warrantyDisabledReason)
    {
        CallHomeEnabled = callHomeEnabled;
        CallHomeDisabledReason = callHomeDisabledReason;
        WarrantyEnabled = warrantyEnabled;
        WarrantyDisabledReason = warrantyDisabledReason;
    }
}

public static class CallHomeCalculator
{
    /// <summary>
    /// ResetWarranties stores these texts in the warranty entity; CalculateCallHomeEnabled returns
    /// them while that entity is not up to date.
    /// </summary>
    public static string cUnavailableCallHome = "Функция недоступна";
    public static string cUnavailableWarranty = "Информация о гарантийном плане еще не получена";

    /// <summary>
    /// Checks the preconditions in a fixed order and returns at the first failure. Disabled means
    /// both features are off; DisabledForAll separates environment-wide failures (true) from a
    /// problem with this device only (false).
    /// </summary>
    public static DisabledReasons CheckDisabledReasons(string serialNumber, Uri wibsAddress, string token,
        bool smtpEnabled, NotificationAlertSettingsModel notificationAlertSettings, string hostPollingStatus)
    {
        // Starts as "disabled for everyone", so each early return below only sets the reason texts
        // and, for the device case, clears DisabledForAll.
        var disabledReasons = new DisabledReasons
        {
            Disabled = true,
            DisabledForAll = true
        };

        // A missing service address or a blank support token disables both features for every
        // host.
        if (wibsAddress == null)
        {
            disabledReasons.WarrantyDisabledReason = "Функция недоступна.";
            disabledReasons.CallHomeDisabledReason = "Функция недоступна.";

            return disabledReasons;
        }

        if (string.IsNullOrWhiteSpace(token))
        {
            disabledReasons.WarrantyDisabledReason = "Функция недоступна.";
            disabledReasons.CallHomeDisabledReason = "Функция недоступна.";

            return disabledReasons;
        }

        // Warranty synchronization switched off in the alert settings also disables both features
        // for every host.
        if (notificationAlertSettings.WarrantySynchronizationEnabled == false)
        {
            disabledReasons.CallHomeDisabledReason = "Функция выключена.";
            disabledReasons.WarrantyDisabledReason = "Функция выключена.";

            return disabledReasons;
        }

        // An invalid serial number disables both features for this device only, so DisabledForAll
        // is cleared before returning.
        if (WarrantySerialNumberValidator.Validate(serialNumber) == false)
        {
            var considerStatus = true;
            // Exception: a null serial on a host whose polling status equals the ForceUnknown
            // name, compared case-insensitively, is not treated as invalid. For example,
            // serialNumber null with status "forceunknown" sets considerStatus to false, and the
            // method falls through to report everything enabled.
            if (serialNumber == null)
                if (string.Equals(hostPollingStatus, HostStatus.ForceUnknown.ToString("G"),
                        StringComparison.InvariantCultureIgnoreCase))
                    considerStatus = false;
            if (considerStatus)
            {
                disabledReasons.WarrantyDisabledReason = "Для данного устройства функция недоступна.";
                disabledReasons.CallHomeDisabledReason = "Для данного устройства функция недоступна.";

                disabledReasons.DisabledForAll = false;

                return disabledReasons;
            }
        }

        disabledReasons.Disabled = false;
        disabledReasons.DisabledForAll = false;

        return disabledReasons;
    }

    public static CallHomeCalculationResult CalculateCallHomeEnabled(
        string serialNumber,
        WarrantyEntity warranty,
        Uri? wibsAddress,
        string token,
        ProfileInfo profile,
        NotificationAlertSettingsModel notificationAlertSettings,
        bool smtpEnabled,
        string hostStatus,
        IReadOnlyCollection<int> callHomeWarrantyPlanIds,
        SupportLevel? supportLevel,
        DateTime? supportExpirationDateUtc
    )
    {
        // Any precondition failure turns both features off and passes the reasons through
        // unchanged.
        var disabledReasons = CheckDisabledReasons(serialNumber, wibsAddress, token, smtpEnabled,
            notificationAlertSettings, hostStatus);

        if (disabledReasons.Disabled)
            return new CallHomeCalculationResult(false, disabledReasons.CallHomeDisabledReason, false,
                disabledReasons.WarrantyDisabledReason);

        // No warranty record yet means nothing can be judged, so both features are reported off
        // with fixed texts.
        if (warranty == null)
            return new CallHomeCalculationResult(false, "Функция не доступна", false,
                "Информация о гарантийном плане еще не получена");

        // A stale record reports both features off, with the texts stored on the entity itself,
        // such as the unavailable texts written by ResetWarranties.
        if (!warranty.UpToDate)
            return new CallHomeCalculationResult(false, warranty.CallHome, false, warranty.Warranty);

        // From here on the warranty itself is valid, so every remaining failure keeps
        // WarrantyEnabled true and disables only Call Home.
        if (!notificationAlertSettings.NotificationAlertEnabled)
            return new CallHomeCalculationResult(false, "Не настроена функция Call Home", true, null);

        // A missing support level counts the same as None or Basic.
        if (supportLevel is null or SupportLevel.None or SupportLevel.Basic)
            return new CallHomeCalculationResult(false,
                "Функция недоступна.Включить опцию можно только для Стандартного или Расширенного уровня техподдержки",
                true, null);

        // A missing expiry date is treated like an expired one; the comparison is made against the
        // current UTC time.
        if (!supportExpirationDateUtc.HasValue || supportExpirationDateUtc.Value < DateTime.UtcNow)
            return new CallHomeCalculationResult(false, "Функция недоступна. Истёк срок действия технической поддержки",
                true, null);

        // Call Home passes without restrictions only when all three hold: the plan id is in the
        // configured list, the warranty has not finished and the profile has at least one
        // notification rule.
        var useRestrictions = !(callHomeWarrantyPlanIds.Contains(warranty.ProgramId.Value)
                                && DateTime.Now < warranty.FinishDate
                                && profile.NotificationRules != null &&
                                profile.NotificationRules.Any());

        // When restrictions apply, at least one of the three conditions failed. The checks below
        // repeat them in order so the reason names the first failure; one of them always returns.
        if (useRestrictions)
        {
            if (!callHomeWarrantyPlanIds.Contains(warranty.ProgramId.Value))
                return new CallHomeCalculationResult(false,
                    "Функция недоступна. Гарантийный план оборудования не поддерживается функцией.", true, null);

            if (!(DateTime.Now < warranty.FinishDate))
                return new CallHomeCalculationResult(false,
                    "Функция недоступна. Гарантия на оборудование завершена. Продлите гарантийный план", true, null);

            if (profile.NotificationRules == null || !profile.NotificationRules.Any())
                return new CallHomeCalculationResult(false,
                    "Выбранный профиль оборудования не поддерживает функцию Call Home", true, null);
        }

        // Every check passed, so both features are enabled and neither has a reason.
        return new CallHomeCalculationResult(true, null, true, null);
    }
}
