/*
 * Evaluates a profile's notification rules against each collected host result and keeps one active
 * notification alert per host up to date, queuing an email when alerts trigger.
 * ProcessNotifications gates on host status, warranty, the notification setting and the call-home
 * calculation. SearchForAlerts then evaluates each rule's text with LambdaParser over
 * "block@variable@field" keys, and the hits are compared with the host's stored active alert to
 * decide whether it is raised, updated or finished. Any change is saved and passed to
 * ChangeBasedPostProcessing, which logs it and, for triggered alerts, queues an email with the
 * host log attached. Settings and license values are cached in fields that Redis pub/sub handlers
 * reset, and the last result per host is kept so alerts can report previous values.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Vallalin.Collector.Extensions;
using Vallalin.Common;
using Vallalin.Common.ApiModels;
using Vallalin.Common.Enums;
using Vallalin.Common.Extensions;
using Vallalin.Common.Licensing;
using Vallalin.Common.Ntp;
using Vallalin.Common.Profile;
using Vallalin.Common.Scripting;
using Vallalin.Common.Threading;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Redis;
using Vallalin.Dal.Redis.Repositories;
using Vallalin.Dal.Repositories;
using Vallalin.Dal.Repositories.NotificationAlert;
using Vallalin.Dal.Repositories.Warranty;
using Vallalin.Dal.TextTemplates.HostEvents;
using Vallalin.Dal.TextTemplates.HostEvents.Alerts;
using Vallalin.Dal.TextTemplates.HostEvents.Templates.Mustache.Models;
using Vallalin.Inventory.Data;
using Vallalin.Inventory.Data.State;
using Vallalin.SharedLogic.Emails;
using Vallalin.SharedLogic.Extensions;
using Vallalin.SharedLogic.Licensing;
using Vallalin.SharedLogic.Polling;
using Vallalin.SharedLogic.Services;
using Vallalin.SharedLogic.Services.HostNotification;
using Vallalin.SharedLogic.Warranty;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NReco.Linq;

namespace Vallalin.Collector.NotificationRule
{
    /// <summary>
    /// Takes no locks: cached fields are swapped with Interlocked.Exchange and per-host state lives
    /// in a concurrent dictionary.
    /// </summary>
    internal class NotificationRuleManager
    {
        private readonly INotificationAlertRepository _notificationAlertRepository;
        private readonly MailService _mailService;
        private readonly HostLogService _hostLogService;
        private readonly AttachmentService _attachmentService;
        private readonly HostEventMessageBuilder _hostEventMessageBuilder;
        private readonly INotificationAlertSettingsService _notificationAlertSettingsService;
        private readonly LicenseService _licenseService;
        private readonly Func<IVallalinScriptEngine> _vallalinScriptEngine;
        /// <summary>
        /// A null cache field means "not loaded". The Get* methods fill these fields lazily, and
        /// the pub/sub handlers reset them to null so the next call reloads them.
        /// </summary>
        private NotificationAlertSettingsModel? _cachedNotificationAlertSettings;
        private SmtpSettingsModel? _cachedSmtpSettings;
        private WarrantySettingsModel? _cachedWarrantySettings;
        /// <summary>
        /// Value types are wrapped in ObjectHolder so that null can still mean "not loaded" while
        /// the wrapped value is stored even when it is the type's default.
        /// </summary>
        private ObjectHolder<SupportLevel>? _cachedSupportLevel;
        private string? _cachedSupportToken;
        private ObjectHolder<DateTime>? _cachedSupportExpirationDateUtc;
        private readonly WarrantySettingsService _warrantySettingsService;
        private readonly SmtpSettingsService _smtpSettingsService;
        private readonly IWarrantyRepository _warrantyRepository;

        private readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(NotificationRuleManager));
        /// <summary>
        /// Last result processed per host id, used to fill the Previous* fields of alert
        /// parameters. It is overwritten after every processed cycle and removed when the host is
        /// removed.
        /// </summary>
        private readonly ConcurrentDictionary<int, CollectedHostResult> _prevCollectedHostResults = new ConcurrentDictionary<int, CollectedHostResult>();

        public NotificationRuleManager(
            INotificationAlertRepository notificationAlertRepository,
            MailService mailService,
            HostLogService hostLogService,
            AttachmentService attachmentService,
            HostEventMessageBuilder hostEventMessageBuilder,
            INotificationAlertSettingsService notificationAlertSettingsService,
            HostRedisSubscriptionService hostSubscriptionService,
            RedisPubSubRepository redisPubSubRepository,
            LicenseService licenseService,
            Func<IVallalinScriptEngine> vallalinScriptEngine,
            SmtpSettingsService smtpSettingsService,
            WarrantySettingsService warrantySettingsService,
            IWarrantyRepository warrantyRepository
        )
        {
            _notificationAlertRepository = notificationAlertRepository;
            _mailService = mailService;
            _hostLogService = hostLogService;
            _attachmentService = attachmentService;
            _hostEventMessageBuilder = hostEventMessageBuilder;
            _notificationAlertSettingsService = notificationAlertSettingsService;
            _licenseService = licenseService;
            _vallalinScriptEngine = vallalinScriptEngine;
            _warrantySettingsService = warrantySettingsService;
            _smtpSettingsService = smtpSettingsService;
            _warrantyRepository = warrantyRepository;
            // Each settings channel clears only its own cache; the backup-restore and device-count
            // channels clear groups of caches (see the handlers below).
            redisPubSubRepository.Sub<string>(NotificationAlertSettingsNotificationChannels.SettingsChanged, OnNotificationAlertSettingsChanged);
            redisPubSubRepository.Sub<string>(SmtpSettingsNotificationChannels.SettingsChanged, OnSmtpSettingsChanged);
            redisPubSubRepository.Sub<string>(WarrantySettingsNotificationChannels.SettingsChanged, OnWarrantySettingsChanged);
            redisPubSubRepository.Sub<string>(CacheInvalidationRedisChannels.BackupRestore, OnBackupRestore);
            // Host removal drops that host's stored previous result, so the entry does not outlive
            // the host.
            hostSubscriptionService.HostActionExecuted += OnHostActionExecuted;
            redisPubSubRepository.Sub<uint>(LicenseRedisChannels.MaxSupportedDeviceCount, OnMaxSupportedDeviceCountReceived);
        }

        /// <summary>
        /// Runs one notification cycle for a host. It returns silently when the result is not
        /// eligible, the host has no warranty, notifications are disabled, or call-home is not
        /// enabled. Only the part after the call-home check is wrapped in try/catch.
        /// </summary>
        public async Task ProcessNotifications(HostEntity host, ProfileInfo profile, CollectedHostResult collectedHostResult, HostStatus status)
        {
            if (CanProcessNotifications(collectedHostResult))
            {
                // The warranty id is required because the warranty record feeds the call-home
                // calculation below.
                if (!host.WarrantyId.HasValue)
                    return;

                var notificationAlertSettings = await GetNotificationAlertSettings().ConfigureAwait(false);
                if (!notificationAlertSettings.NotificationAlertEnabled)
                    return;

                var warrantySettings = await GetWarrantySettings().ConfigureAwait(false);
                var supportLevel = await GetSupportLevel().ConfigureAwait(false);
                var supportExpirationDateUtc = await GetSupportExpirationDateUtc().ConfigureAwait(false);
                var smtpSettings = await GetSmtpSettings().ConfigureAwait(false);
                var token = await GetSupportToken().ConfigureAwait(false);

                var warranty = await _warrantyRepository.FindOne(host.WarrantyId.Value);
                // DateTime.MinValue is the cache's marker for "no expiration date" and is turned
                // back into null in the last argument.
                var callHomeCalculationResult = CallHomeCalculator.CalculateCallHomeEnabled(
                    host.SerialNumber,
                    warranty,
                    warrantySettings.WibsAddress,
                    token,
                    profile,
                    notificationAlertSettings,
                    smtpSettings.EnableSmtp,
                    status.ToString(),
                    warrantySettings.CallHomeWarrantyPlanIds,
                    supportLevel.Obj,
                    supportExpirationDateUtc.Obj != DateTime.MinValue ? supportExpirationDateUtc.Obj : null);

                // When call-home is disabled, nothing is evaluated and the stored previous result
                // is not updated for this cycle.
                if (callHomeCalculationResult.CallHomeEnabled)
                {
                    try
                    {
                        var change = AlertChange.Unchanged;
                        // Null when the host has no active (unfinished) alert; this decides
                        // whether the cycle creates, updates or finishes one.
                        var notificationAlert = await _notificationAlertRepository.GetActiveForHost(host.Id).ConfigureAwait(false);
                        // Outcomes: alerts found with no active alert gives Raised; an active
                        // alert with no alerts gives Canceled; both present gives whatever
                        // UpdateAlerts reports. No alerts and no active alert leaves Unchanged.
                        if (profile.NotificationRules.Any())
                        {
                            _prevCollectedHostResults.TryGetValue(host.Id, out var prevCollectedHostResult);
                            var alerts = await SearchForAlerts(collectedHostResult, profile, prevCollectedHostResult).ConfigureAwait(false);

                            if (alerts.Any() && notificationAlert == null)
                            {
                                // NTP time may be null; the trigger duration check in
                                // SearchForTriggeredAndMark receives it as is.
                                var networkTime = await Ntp.GetNetworkTime().ConfigureAwait(false);
                                notificationAlert = ProcessAsNew(host, alerts, networkTime);
                                change = AlertChange.Raised;
                            }
                            else if (notificationAlert != null && !alerts.Any())
                            {
                                change = ProcessAsFinished(notificationAlert, alerts);
                            }
                            else if (notificationAlert != null && alerts.Any())
                            {
                                var networkTime = await Ntp.GetNetworkTime().ConfigureAwait(false);
                                change = ProcessAsIncreasedOrDecreased(notificationAlert, alerts, networkTime);
                            }
                        }
                        else if (notificationAlert != null)
                        {
                            // A profile with no rules left finishes any active alert, the same as
                            // a cycle in which no rule matched.
                            change = ProcessAsFinished(notificationAlert, new List<Alert>());
                        }

                        // The change is not Unchanged only in branches that assigned
                        // notificationAlert, so the null-forgiving operator holds here.
                        if (change != AlertChange.Unchanged)
                        {
                            await ChangeBasedPostProcessing(host, notificationAlert!, change, notificationAlertSettings).ConfigureAwait(false);
                        }

                        // Stored only after the cycle completes without an exception, so a failed
                        // cycle keeps the older result as "previous".
                        _prevCollectedHostResults.AddOrUpdate(host.Id, collectedHostResult, (_, _) => collectedHostResult);
                    }
                    catch (Exception e)
                    {
                        // Errors are logged and swallowed, so one host's failure does not
                        // propagate to the caller.
                        _log.Error($"Error during processing notifications for host with id {host.Id}." +
                                   $"{Environment.NewLine}.{e}");
                    }
                }
            }
        }

        /// <summary>
        /// Builds an unsaved entity for a newly raised alert. Alerts whose minimum duration has
        /// already elapsed are marked triggered first, so AnyTriggered reflects them.
        /// </summary>
        private static NotificationAlertEntity ProcessAsNew(HostEntity host, List<Alert> alerts, DateTime? networkTime)
        {
            SearchForTriggeredAndMark(alerts, networkTime);

            // LastModifiedDate uses the local UTC clock, not the NTP time passed in.
            var entity = new NotificationAlertEntity
            {
                HostId = host.Id,
                LastModifiedDate = DateTime.UtcNow,
                Finished = false,
                Alerts = JsonConvert.SerializeObject(new AlertsInfo
                {
                    Alerts = alerts,
                    AnyTriggered = alerts.Any(x => x.Triggered)
                }, Formatting.Indented)
            };
            return entity;
        }

        /// <summary>
        /// Marks the alert finished and replaces its alert list with the given one. AnyTriggered is
        /// carried over from the stored JSON. Both callers pass an empty list, so
        /// GetTriggeredAlerts later finds nothing and a cancellation only reaches the log branch,
        /// never the email.
        /// </summary>
        private static AlertChange ProcessAsFinished(NotificationAlertEntity notificationAlert, List<Alert> alerts)
        {
            notificationAlert.Finished = true;
            var info = JsonConvert.DeserializeObject<AlertsInfo>(notificationAlert.Alerts)!;
            notificationAlert.Alerts = JsonConvert.SerializeObject(new AlertsInfo
            {
                Alerts = alerts,
                AnyTriggered = info.AnyTriggered
            }, Formatting.Indented);
            return AlertChange.Canceled;
        }

        /// <summary>
        /// UpdateAlerts rewrites the stored alerts and reports the change. The JSON is then read
        /// back so that alerts which have now reached their minimum duration can be marked
        /// triggered before it is saved again.
        /// </summary>
        private static AlertChange ProcessAsIncreasedOrDecreased(NotificationAlertEntity notificationAlert, List<Alert> alerts, DateTime? networkTime)
        {
            var change = notificationAlert.UpdateAlerts(alerts, networkTime);
            var alertsInfo = JsonConvert.DeserializeObject<AlertsInfo>(notificationAlert.Alerts)!;

            SearchForTriggeredAndMark(alertsInfo.Alerts, networkTime);
            // The |= keeps AnyTriggered true once it has ever been set, even if the currently
            // stored alerts are no longer triggered.
            alertsInfo.AnyTriggered |= alertsInfo.Alerts.Any(x => x.Triggered);

            notificationAlert.Alerts = JsonConvert.SerializeObject(alertsInfo, Formatting.Indented);
            return change;
        }

        /// <summary>
        /// Saves the changed alert, then reports it. Triggered alerts are logged and, unless the
        /// change is Decreased, emailed with the full host log attached. A change with no triggered
        /// alerts is logged only if it is Canceled; otherwise, for example a Raised alert still
        /// below its minimum duration, it is saved silently.
        /// </summary>
        private async Task ChangeBasedPostProcessing(HostEntity host, NotificationAlertEntity notificationAlert, AlertChange change, NotificationAlertSettingsModel notificationAlertSettings)
        {
            // Read from the entity's JSON before saving, so it reflects the state the Process*
            // method just wrote.
            var triggeredAlerts = GetTriggeredAlerts(notificationAlert);

            await _notificationAlertRepository.Save(notificationAlert).ConfigureAwait(false);
            var networkTime = await Ntp.GetNetworkTime().ConfigureAwait(false);

            if (triggeredAlerts.Any())
            {
                _log.Debug(triggeredAlerts.ToLogString(notificationAlert.Id, notificationAlert.HostId, change, host.Model.Name, host.Name, host.SerialNumber, networkTime));

                // Any change other than Decreased sends an email; a decrease is only logged.
                if (change != AlertChange.Decreased)
                {
                    var hostLog = await _hostLogService.GetFullHostLog(host.Id).ConfigureAwait(false);
                    var attachmentId = await _attachmentService.Save(hostLog).ConfigureAwait(false);
                    // Each alert's duration is rendered in minutes with invariant culture, so 90
                    // seconds becomes "1.5" regardless of server locale. The attachment id ties
                    // the saved host log to the queued email.
                    await _mailService.EnqueueEmail(
                        notificationAlertSettings.NotificationAlertToEmail,
                        _hostEventMessageBuilder.BuildNotificationAlertEmailSubjectMessage(change, host.Model.Name, host.Name, host.SerialNumber),
                        _hostEventMessageBuilder.BuildNotificationAlertEmailBodyMessage(
                            new NotificationAlertEmailBodyTemplateModel(
                                triggeredAlerts.Select(x => new AlertTemplate(x.Rule, x.GetDuration(networkTime).TotalMinutes.ToString(CultureInfo.InvariantCulture), x.Parameters
                                    .Select(y => new AlertParameterTemplate(
                                        y.BlockDescription,
                                        y.BlockStatus,
                                        y.VarDescription,
                                        y.VarIndex,
                                        y.CurrentStatus,
                                        y.CurrentValue,
                                        y.CurrentOriginValue,
                                        y.CurrentOriginStatus,
                                        y.BlockName,
                                        y.VarName,
                                        y.PreviousStatus,
                                        y.PreviousValue,
                                        y.PreviousOriginStatus,
                                        y.PreviousOriginValue))
                                    .ToList     ()))
                                    .ToList     (),
                                change,
                                host.Model.Name,
                                host.Name,
                                host.SerialNumber)),
                        attachmentId).ConfigureAwait(false);
                }
            }
            else if (change == AlertChange.Canceled)
            {
                // Here triggeredAlerts is empty, so the log line records the cancellation without
                // alert details.
                _log.Debug(triggeredAlerts.ToLogString(notificationAlert.Id, notificationAlert.HostId, change, host.Model.Name, host.Name, host.SerialNumber, networkTime));
            }
        }

        /// <summary>
        /// Builds the evaluation context for terms that reference no indexed data. Each non-indexed
        /// variable of a present block contributes four keys, for example "Power@Voltage@value",
        /// and the "In" and "Int" helpers are always included.
        /// </summary>
        private Dictionary<string, object> PrepareContext(CollectedHostResult collectedHostResult)
        {
            var context = new Dictionary<string, object>();
            AddBasicFunctionality(context);

            foreach (var (_, variablesData) in collectedHostResult.Data.Data)
            {
                // Only entries without an index are added here; indexed entries are evaluated one
                // at a time through PrepareSubContext.
                foreach (var objectVarsGroupedByBlock in variablesData.Where(x => !x.Index.HasValue).GroupBy(x => x.Var.Block.Name))
                {
                    var variables = objectVarsGroupedByBlock.ToList();
                    // First() throws if the state has no object block with this name; that
                    // exception escapes to the catch in ProcessNotifications.
                    var blockView = collectedHostResult.State.ObjectBlocks.First(x => x.Summary.BlockName == objectVarsGroupedByBlock.Key).Summary.View!;
                    // Variables of a block whose presence conditions evaluate false are left out,
                    // so rule terms referencing them have no value in the context.
                    if (IsPresent(blockView, variables))
                    {
                        foreach (var variableData in variables)
                        {
                            // Dictionary.Add throws if two entries produce the same key; that is
                            // also caught and logged by ProcessNotifications.
                            context.Add($"{variableData.Var.Block.Name}@{variableData.Var.Name}@originValue", variableData.Data.OriginValue!);
                            context.Add($"{variableData.Var.Block.Name}@{variableData.Var.Name}@value", variableData.Data.Value!);
                            context.Add($"{variableData.Var.Block.Name}@{variableData.Var.Name}@originStatus", variableData.Data.OriginStatus!);
                            context.Add($"{variableData.Var.Block.Name}@{variableData.Var.Name}@status", variableData.Data.Status!);
                        }
                    }
                }
            }
            return context;
        }

        /// <summary>
        /// Evaluates every rule of the profile and returns one Alert per rule that evaluated true.
        /// A rule that throws, for example because a term does not yield a bool, is logged and
        /// skipped while the rest still run.
        /// </summary>
        private async Task<List<Alert>> SearchForAlerts(CollectedHostResult collectedHostResult, ProfileInfo profile, CollectedHostResult? prevCollectedHostResult)
        {
            var context = PrepareContext(collectedHostResult);
            // A single parser and base context are shared by all rules of this cycle.
            var parser = new LambdaParser();
            var alerts = new List<Alert>();
            foreach (var notificationRule in profile.NotificationRules)
            {
                try
                {
                    await SearchForAlertsInRule(notificationRule, parser, context, collectedHostResult, alerts, prevCollectedHostResult).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    _log.Error($"Error during processing rule {notificationRule} in profile '{profile.Name}', model '{profile.Model.Name}', " +
                               $"host id = {collectedHostResult.HostId}.{Environment.NewLine}{e}");
                }
            }
            return alerts;
        }

        /// <summary>
        /// Rule text is split literally, first on "||" and then on "&amp;&amp;", with no
        /// parentheses. "A@x@value &gt; 5 &amp;&amp; B@y@status == 'Bad' || C@z@value == 1" gives
        /// two or-lines, the first holding two terms. Each term is evaluated on its own.
        /// </summary>
        private async Task SearchForAlertsInRule(Vallalin.Common.Profile.NotificationRule notificationRule,
            LambdaParser parser,
            Dictionary<string, object> context,
            CollectedHostResult collectedHostResult,
            List<Alert> alerts,
            CollectedHostResult? prevCollectedHostResult)
        {
            // Matching entries are collected across all or-lines and become extra parameters of
            // the alert.
            var evalResult = false;
            var listBlockParamsToBeAddedToAlert = new List<VariableData>();
            var orLines = notificationRule.Rule.Split("||");
            foreach (var orLine in orLines)
            {
                var andLines = orLine.Split("&&");
                var orLineEvalResult = true;

                foreach (var andLine in andLines)
                {
                    // A non-empty list means the term references a variable found in the collected
                    // data. The term is then evaluated once per entry of that variable, one per
                    // index.
                    var listBlockParams = FindListBlockParamsForSubRule(andLine, collectedHostResult);
                    if (listBlockParams.Any())
                    {
                        var listBlockVarEvalResult = false;
                        foreach (var listBlockParam in listBlockParams)
                        {
                            var section = collectedHostResult.Data.Data[listBlockParam.Var.Block.Name];
                            // Entries sharing this index form the row passed to the block's
                            // presence check.
                            var subVariables = section.Where(x => x.Index == listBlockParam.Index).ToList();
                            // Rows whose presence conditions are false are skipped, so a term
                            // whose entries are all absent counts as false.
                            if (IsPresent(listBlockParam.Var.Block.View!, subVariables))
                            {
                                var subContext = PrepareSubContext(listBlockParam);
                                // The sub-context holds only this entry's four keys plus the
                                // helpers. The result must be a bool or the cast throws.
                                var listBlockParamEvalResult = (bool)parser.Eval(andLine, subContext);
                                if (listBlockParamEvalResult)
                                {
                                    listBlockParamsToBeAddedToAlert.Add(listBlockParam);
                                }

                                // A term over indexed data is true if any entry satisfies it. With
                                // indices 0, 1 and 2 where only 1 matches, the term is true and
                                // only entry 1 is recorded.
                                listBlockVarEvalResult |= listBlockParamEvalResult;
                            }
                        }

                        orLineEvalResult = listBlockVarEvalResult;
                    }
                    else
                    {
                        // Terms referencing no collected variable are evaluated against the shared
                        // context.
                        orLineEvalResult = (bool)parser.Eval(andLine, context);
                    }

                    // A false term ends the and-line early; later terms of that or-line are not
                    // evaluated.
                    if (!orLineEvalResult)
                        break;
                }

                // All or-lines are evaluated even after one is true, so every matching entry is
                // collected.
                evalResult |= orLineEvalResult;
            }

            if (evalResult)
            {
                // StartDate prefers NTP time and falls back to the local clock (DateTime.Now, not
                // UTC). NtpTimeInUse records which one was used.
                var networkTime = await Ntp.GetNetworkTime().ConfigureAwait(false);
                var alert = new Alert
                {
                    Rule = notificationRule.Rule,
                    MinDurationInMinutes = notificationRule.MinDurationInMinutes,
                    StartDate = networkTime ?? DateTime.Now,
                    NtpTimeInUse = networkTime != null
                };
                FillParameters(alert, collectedHostResult, listBlockParamsToBeAddedToAlert, prevCollectedHostResult);
                alerts.Add(alert);
            }
        }

        /// <summary>
        /// Adds a parameter for each variable involved in the alert, with its current values and,
        /// when a previous result exists, its previous ones.
        /// </summary>
        private void FillParameters(Alert alert, CollectedHostResult collectedHostResult, List<VariableData> listBlockParamsToBeAddedToAlert, CollectedHostResult? prevCollectedHostResult)
        {
            foreach (var kvp in collectedHostResult.Data.Data)
            {
                foreach (var variableData in kvp.Value)
                {
                    // A non-indexed variable is included when any of its four keys appears as a
                    // substring of the rule text. An indexed entry is included only if it was
                    // recorded as matching, compared by block reference, variable name and index.
                    var include = (!variableData.Index.HasValue &&
                                   (alert.Rule.Contains($"{variableData.Var.Block.Name}@{variableData.Var.Name}@originValue") ||
                                    alert.Rule.Contains($"{variableData.Var.Block.Name}@{variableData.Var.Name}@value") ||
                                    alert.Rule.Contains($"{variableData.Var.Block.Name}@{variableData.Var.Name}@originStatus") ||
                                    alert.Rule.Contains($"{variableData.Var.Block.Name}@{variableData.Var.Name}@status"))) ||
                                  listBlockParamsToBeAddedToAlert.Any(x => x.Var.Block == variableData.Var.Block && x.Var.Name == variableData.Var.Name && x.Index == variableData.Index);
                    if (include)
                    {
                        // The previous value is looked up in the same section of the last stored
                        // result by variable name and index; it stays null on a host's first
                        // cycle.
                        var prevVariableData = prevCollectedHostResult?.Data.Data[kvp.Key].FirstOrDefault(x => x.Var.Name == variableData.Var.Name && x.Index == variableData.Index);

                        var objectBlockData = collectedHostResult.State.ObjectBlocks.FirstOrDefault(x => x.Summary.BlockName == variableData.Var.Block.Name);
                        // The block status comes from the object block summary, falling back to
                        // the list block summary with the same name, and otherwise null.
                        var blockStatus = objectBlockData?.Summary.Status ?? collectedHostResult.State.ListBlocks.FirstOrDefault(x => x.Summary.BlockName == variableData.Var.Block.Name)?.Summary.Status;
                        alert.Parameters.Add(new AlertParameter
                        {
                            BlockDescription = variableData.Var.Block.Description,
                            BlockStatus = blockStatus?.ToString(),
                            VarDescription = variableData.Var.Description,
                            VarIndex = variableData.StringIndex ?? (variableData.Index.HasValue ? variableData.Index.Value.ToString() : null),
                            PreviousStatus = prevVariableData?.Data.Status,
                            PreviousValue = prevVariableData?.Data.Value?.ToString(),
                            PreviousOriginStatus = prevVariableData?.Data.OriginStatus,
                            PreviousOriginValue = prevVariableData?.Data.OriginValue?.ToString(),
                            CurrentStatus = variableData.Data.Status,
                            CurrentValue = variableData.Data.Value?.ToString(),
                            CurrentOriginValue = variableData.Data.OriginValue?.ToString(),
                            CurrentOriginStatus = variableData.Data.OriginStatus,
                            BlockName = variableData.Var.Block.Name,
                            VarName = variableData.Var.Name
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Marks alerts triggered when they have no minimum duration or have lasted at least that
        /// many minutes. With a minimum of 5, a duration of 4.9 minutes leaves the alert
        /// untriggered until a later cycle. Marks are only ever set, never cleared here.
        /// </summary>
        private static void SearchForTriggeredAndMark(List<Alert> alerts, DateTime? networkTime)
        {
            foreach (var alert in alerts.Where(x => !x.MinDurationInMinutes.HasValue || x.GetDuration(networkTime).TotalMinutes >= x.MinDurationInMinutes.Value))
            {
                alert.Triggered = true;
            }
        }

        /// <summary>
        /// Reads the stored JSON rather than in-memory alerts, so it sees exactly what the Process*
        /// methods serialized.
        /// </summary>
        private static List<Alert> GetTriggeredAlerts(NotificationAlertEntity notificationAlert)
        {
            var alertsInfo = JsonConvert.DeserializeObject<AlertsInfo>(notificationAlert.Alerts)!;
            return alertsInfo.Alerts.Where(x => x.Triggered).ToList();
        }

        /// <summary>
        /// Scans sections in order and stops at the first variable whose key appears in the term.
        /// It returns every entry of that section with the same variable name, or an empty list
        /// when the term references no collected variable.
        /// </summary>
        private List<VariableData> FindListBlockParamsForSubRule(string subRule, CollectedHostResult collectedHostResult)
        {
            foreach (var kvp in collectedHostResult.Data.Data)
            {
                foreach (var variableData in kvp.Value)
                {
                    if (subRule.Contains($"{variableData.Var.Block.Name}@{variableData.Var.Name}@originValue") ||
                        subRule.Contains($"{variableData.Var.Block.Name}@{variableData.Var.Name}@value") ||
                        subRule.Contains($"{variableData.Var.Block.Name}@{variableData.Var.Name}@originStatus") ||
                        subRule.Contains($"{variableData.Var.Block.Name}@{variableData.Var.Name}@status"))
                    {
                        return kvp.Value.Where(x => x.Var.Name == variableData.Var.Name).ToList();
                    }
                }
            }
            return new List<VariableData>();
        }

        /// <summary>
        /// Context for evaluating a term against one entry: the four keys of that entry plus the
        /// helper functions.
        /// </summary>
        private Dictionary<string, object> PrepareSubContext(VariableData listBlockParam)
        {
            var context = new Dictionary<string, object>();
            AddBasicFunctionality(context);
            context.Add($"{listBlockParam.Var.Block.Name}@{listBlockParam.Var.Name}@originValue", listBlockParam.Data.OriginValue!);
            context.Add($"{listBlockParam.Var.Block.Name}@{listBlockParam.Var.Name}@value", listBlockParam.Data.Value!);
            context.Add($"{listBlockParam.Var.Block.Name}@{listBlockParam.Var.Name}@originStatus", listBlockParam.Data.OriginStatus!);
            context.Add($"{listBlockParam.Var.Block.Name}@{listBlockParam.Var.Name}@status", listBlockParam.Data.Status!);
            return context;
        }

        /// <summary>
        /// "In" compares string forms, so In(1, ["1", 2]) is true. "Int" parses a hexadecimal
        /// string, so Int("1F") gives 31 and a non-hex string throws.
        /// </summary>
        private static void AddBasicFunctionality(Dictionary<string, object> context)
        {
            // Indexer assignment rather than Add, so calling this on a context that already has
            // the helpers would not throw.
            context["In"] = (Func<object, object[], bool>)((target, values) => values.Any(value => target.ToString() == value.ToString()));
            context["Int"] = (Func<string, long>)(s => Convert.ToInt64(s, 16));
        }

        /// <summary>
        /// Lazily loads and caches the settings. Concurrent first callers may each fetch, and the
        /// last write wins. A null result is not cached, so it is fetched again on every call.
        /// </summary>
        private async ValueTask<NotificationAlertSettingsModel?> GetNotificationAlertSettings()
        {
            if (_cachedNotificationAlertSettings is null)
            {
                var settings = await _notificationAlertSettingsService.GetAsync().ConfigureAwait(false);
                Interlocked.Exchange(ref _cachedNotificationAlertSettings, settings);
            }

            return _cachedNotificationAlertSettings;
        }

        private async ValueTask<SmtpSettingsModel?> GetSmtpSettings()
        {
            if (_cachedSmtpSettings is null)
            {
                var settings = await _smtpSettingsService.GetSettings().ConfigureAwait(false);
                Interlocked.Exchange(ref _cachedSmtpSettings, settings);
            }
            return _cachedSmtpSettings;
        }
        private async ValueTask<WarrantySettingsModel?> GetWarrantySettings()
        {
            if (_cachedWarrantySettings is null)
            {
                var settings = await _warrantySettingsService.GetAsync().ConfigureAwait(false);
                Interlocked.Exchange(ref _cachedWarrantySettings, settings);
            }
            return _cachedWarrantySettings;
        }

        private async Task<ObjectHolder<SupportLevel>> GetSupportLevel()
        {
            if (_cachedSupportLevel is null)
            {
                // A missing support level is cached as the enum's default value, so it is not
                // fetched again until the cache is reset.
                var supportLevel = await _licenseService.GetSupportLevelAsync().ConfigureAwait(false);
                Interlocked.Exchange(ref _cachedSupportLevel, new ObjectHolder<SupportLevel>(supportLevel.GetValueOrDefault()));
            }
            return _cachedSupportLevel;
        }

        private async Task<ObjectHolder<DateTime>> GetSupportExpirationDateUtc()
        {
            if (_cachedSupportExpirationDateUtc is null)
            {
                var supportDate = await _licenseService.GetSupportExpirationDateUtcAsync().ConfigureAwait(false);
                // A missing expiration date is cached as DateTime.MinValue, which
                // ProcessNotifications maps back to null.
                Interlocked.Exchange(ref _cachedSupportExpirationDateUtc, new ObjectHolder<DateTime>(supportDate ?? DateTime.MinValue));
            }
            return _cachedSupportExpirationDateUtc;
        }

        private async Task<string?> GetSupportToken()
        {
            // A null token cannot be told apart from "not loaded", so a null token is re-fetched
            // on every call.
            if (_cachedSupportToken is null)
            {
                var supportToken = await _licenseService.GetSupportTokenAsync().ConfigureAwait(false);
                Interlocked.Exchange(ref _cachedSupportToken, supportToken);
            }
            return _cachedSupportToken;
        }

        /// <summary>
        /// The message payload is ignored; any message on the channel invalidates the cache.
        /// </summary>
        private void OnNotificationAlertSettingsChanged(string obj)
        {
            Interlocked.Exchange(ref _cachedNotificationAlertSettings, default);
        }

        private void OnSmtpSettingsChanged(string obj)
        {
            Interlocked.Exchange(ref _cachedSmtpSettings, default);
        }

        private void OnWarrantySettingsChanged(string obj)
        {
            Interlocked.Exchange(ref _cachedWarrantySettings, default);
        }

        private void OnBackupRestore(string obj)
        {
            // Parses the payload case-insensitively. Only BackupType.Freedom clears the three
            // settings caches, while the license-derived caches are kept.
            if (obj != null && Enum.TryParse(typeof(BackupType), obj, true, out var enumObj) && enumObj is BackupType backupType && backupType == BackupType.Freedom)
            {
                Interlocked.Exchange(ref _cachedSmtpSettings, default);
                Interlocked.Exchange(ref _cachedNotificationAlertSettings, default);
                Interlocked.Exchange(ref _cachedWarrantySettings, default);
            }
        }

        /// <summary>
        /// The device count itself is not used; any message clears all three license-derived caches
        /// so they reload on the next cycle.
        /// </summary>
        private void OnMaxSupportedDeviceCountReceived(uint obj)
        {
            Interlocked.Exchange(ref _cachedSupportLevel, default);
            Interlocked.Exchange(ref _cachedSupportExpirationDateUtc, default);
            Interlocked.Exchange(ref _cachedSupportToken, default);
        }

        private Task OnHostActionExecuted(HostActionEventArgs arg)
        {
            if (arg.Action == HostAction.Removed)
                _prevCollectedHostResults.TryRemove(arg.HostId, out _);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Requires collected data and excludes six host statuses, so disabled, stopped, missing,
        /// new, unknown and pending hosts are never evaluated.
        /// </summary>
        private static bool CanProcessNotifications(CollectedHostResult? collectedHostResult)
        {
            return collectedHostResult?.Data != null &&
                   collectedHostResult.HostStatus != HostStatus.Disabled &&
                   collectedHostResult.HostStatus != HostStatus.Stopped &&
                   collectedHostResult.HostStatus != HostStatus.NotFound &&
                   collectedHostResult.HostStatus != HostStatus.New &&
                   collectedHostResult.HostStatus != HostStatus.Unknown &&
                   collectedHostResult.HostStatus != HostStatus.Pending;
        }

        /// <summary>
        /// Decides whether a block row counts as present. A null view or no "presenceConditions"
        /// string means present; otherwise the script is evaluated with the row's values keyed by
        /// variable name.
        /// </summary>
        private bool IsPresent(JObject view, List<VariableData> variables)
        {
            if (view is null)
                return true;

            var presenceConditions = view["presenceConditions"]?.Value<string>();
            if (presenceConditions is null)
                return true;

            var vars = new Dictionary<string, object>();
            foreach (var variableData in variables)
            {
                // Add throws if two entries in the row share a variable name.
                vars.Add(variableData.Var.Name, variableData.Data.Value!);
            }

            // A new engine is taken from the factory for each evaluation.
            var scriptEngine = _vallalinScriptEngine();
            var result = scriptEngine.Evaluate(presenceConditions, vars);
            return result;
        }
    }
}
