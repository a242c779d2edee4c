/*
 * Turns host events into finished message text for statuses, schedules, firmware updates, settings
 * changes and notifications. Almost every public method fetches a template from the repository by
 * its HostEventTemplate key. It then fills `{name}` placeholders with chained String.Replace
 * calls, which match case-sensitively and replace every occurrence. Methods without arguments
 * return the fetched text unchanged, and a null argument makes Replace drop its placeholder
 * instead of throwing. The alert email body works differently: a Mustache generator is compiled
 * once by the constructor from a file, and each later render reuses it.
 */
using System;
using Vallalin.Common.Enums;
using System.Diagnostics.CodeAnalysis;
using Vallalin.Dal.TextTemplates.HostEvents.Alerts;
using Vallalin.Dal.TextTemplates.HostEvents.Templates.Mustache;
using Vallalin.Dal.TextTemplates.HostEvents.Templates.Mustache.Models;
using Mustache;

namespace Vallalin.Dal.TextTemplates.HostEvents
{
    /// <summary>
    /// Keeps no per-call state. The repository and the compiled generator are set once in the
    /// constructor, so each result depends only on the arguments and on what the repository returns
    /// when the call is made.
    /// </summary>
    public class HostEventMessageBuilder
    {
        /// <summary>
        /// Source of every template string except the alert email body. GetTemplate is called once
        /// per Build call, and the string it returns is the one the Replace chain works on.
        /// </summary>
        private readonly HostEventsTemplateRepository _repository;

        /// <summary>
        /// Compiled once from the template file and reused by
        /// BuildNotificationAlertEmailBodyMessage. It is assigned only in the constructor, so
        /// rendering never reads the file again.
        /// </summary>
        private Generator _notificationAlertEmailBodyGenerator;

        /// <summary>
        /// Reads and compiles the alert email body template immediately. A missing or unreadable
        /// file makes File.ReadAllText throw here, so construction fails instead of the first
        /// render.
        /// </summary>
        public HostEventMessageBuilder(HostEventsTemplateRepository repository)
        {
            _repository = repository;

            // The compiler is a local that is only needed to produce the generator. It is not kept
            // after the constructor returns.
            var formatCompiler = new FormatCompiler();
            // The path starts from the application's base folder, so the file is found regardless
            // of the process's current working directory.
            var templateAsString = System.IO.File.ReadAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "TextTemplates", "HostEvents", "Templates", "Mustache", @"NotificationAlertEmailBodyTemplate.txt"));
            // Compiling up front means each later render only binds model values to the already
            // parsed template. The raw template text is not stored in any field.
            _notificationAlertEmailBodyGenerator = formatCompiler.Compile(templateAsString);
        }

        /// <summary>
        /// Short block message, which is the template with the block description and status
        /// inserted. Example: the template "{blockDescription}: {blockStatus}" with "Disk 1" and
        /// "Warning" yields "Disk 1: Warning".
        /// </summary>
        public string BuildBlockDescriptionStatusShortMessage(string blockDescription, string blockStatus)
        {
            // The repository is asked again on every call, because nothing is cached in this
            // class.
            var template = _repository.GetTemplate(HostEventTemplate.BlockDescriptionStatusShort);
            // Replacements run in order on the growing result. A value that itself contains later
            // placeholder text would be rewritten by the next call. For example, a description
            // holding "{blockStatus}" gets the status inserted into it.
            var result = template
                        .Replace("{blockDescription}", blockDescription)
                        .Replace("{blockStatus}", blockStatus);
            return result;
        }

        /// <summary>
        /// Full message for a dynamic parameter whose status changed during monitoring. It carries
        /// the previous and new status, the new value and a reason text, each inserted as given.
        /// </summary>
        public string BuildDynamicParameterStatusChangedDuringMonitoringFullMessage(string blockDescription, string blockStatus,
                                                        string varDescription, string varIndex, string varPreviousStatus, string varNewStatus,
                                                        string reason, string varNewValue)
        {
            var template = _repository.GetTemplate(HostEventTemplate.DynamicParameterStatusChangedDuringMonitoringFull);
            // {varIndex} is not part of this chain. It is handled afterwards by the null check
            // below.
            var result = template
                        .Replace("{blockDescription}", blockDescription)
                        .Replace("{blockStatus}", blockStatus)
                        .Replace("{varDescription}", varDescription)
                        .Replace("{varPreviousStatus}", varPreviousStatus)
                        .Replace("{varNewStatus}", varNewStatus)
                        .Replace("{varNewValue}", varNewValue)
                        .Replace("{reason}", reason);

            // A null index also removes the space before the placeholder. With the template
            // "{varDescription} {varIndex} changed" and "Fan", a null index gives "Fan changed"
            // rather than "Fan  changed", and "2" gives "Fan 2 changed". Only the exact text "
            // {varIndex}" is removed, so a placeholder without a leading space stays in the
            // output. An empty index is not null, so it replaces only "{varIndex}" and leaves the
            // space.
            result = varIndex is not null
                        ? result.Replace("{varIndex}", varIndex)
                        : result.Replace(" {varIndex}", string.Empty);

            return result;
        }
        /// <summary>
        /// Unlike the other builders, this one turns null arguments into the literal word "null"
        /// instead of an empty gap. Example: newValue "105", rangeMin null and rangeMax "100" with
        /// the template "{newValue} not in [{rangeMin}; {rangeMax}]" give "105 not in [null; 100]".
        /// </summary>
        public string BuildReasonOfDynamicParameterWithRangeStatusChangedMessage(string newValue, string rangeMin, string rangeMax)
        {
            var template = _repository.GetTemplate(HostEventTemplate.ReasonOfDynamicParameterWithRangeStatusChanged);
            // The null-coalescing happens before Replace runs, so Replace's rule of removing the
            // placeholder for a null value never applies in this method.
            var result = template
                        .Replace("{newValue}", newValue ?? "null")
                        .Replace("{rangeMin}", rangeMin ?? "null")
                        .Replace("{rangeMax}", rangeMax ?? "null");
            return result;
        }

        /// <summary>
        /// Takes a single status and value instead of a previous and new pair. Placeholders such as
        /// {varPreviousStatus} are not replaced by this method, so they would stay as written if
        /// the template contained them.
        /// </summary>
        public string BuildDynamicParameterStatusChangedDuringStartMonitoringFullMessage(string blockDescription, string blockStatus,
                                                        string varDescription, string varIndex, string varStatus,
                                                        string reason, string varValue)
        {
            var template = _repository.GetTemplate(HostEventTemplate.DynamicParameterStatusChangedDuringStartMonitoringFull);
            var result = template
                        .Replace("{blockDescription}", blockDescription)
                        .Replace("{blockStatus}", blockStatus)
                        .Replace("{varDescription}", varDescription)
                        .Replace("{varStatus}", varStatus)
                        .Replace("{reason}", reason)
                        .Replace("{varValue}", varValue);

            // Same index rule as the monitoring variant. A null index removes " {varIndex}", while
            // any non-null text, even an empty string, replaces only "{varIndex}".
            result = varIndex is not null
                        ? result.Replace("{varIndex}", varIndex)
                        : result.Replace(" {varIndex}", string.Empty);

            return result;
        }

        /// <summary>
        /// Fills the same two placeholders as the block short message but reads the
        /// static-parameter template key. The wording can therefore differ while the call pattern
        /// stays the same.
        /// </summary>
        public string BuildStaticParameterStatusChangedDuringMonitoringShortMessage(string blockDescription, string blockStatus)
        {
            var template = _repository.GetTemplate(HostEventTemplate.StaticParameterStatusChangedDuringMonitoringShort);
            var result = template
                        .Replace("{blockDescription}", blockDescription)
                        .Replace("{blockStatus}", blockStatus);
            return result;
        }

        /// <summary>
        /// Static parameters carry a current value and a reference value instead of a new value and
        /// a reason. Both are inserted exactly as given, with no formatting.
        /// </summary>
        public string BuildStaticParameterStatusChangedDuringMonitoringFullMessage(string blockDescription, string blockStatus,
                                                        string varDescription, string varIndex, string varPreviousStatus, string varNewStatus,
                                                        string currentValue, string referenceValue)
        {
            var template = _repository.GetTemplate(HostEventTemplate.StaticParameterStatusChangedDuringMonitoringFull);
            var result = template
                        .Replace("{blockDescription}", blockDescription)
                        .Replace("{blockStatus}", blockStatus)
                        .Replace("{varDescription}", varDescription)
                        .Replace("{varPreviousStatus}", varPreviousStatus)
                        .Replace("{varNewStatus}", varNewStatus)
                        .Replace("{currentValue}", currentValue)
                        .Replace("{referenceValue}", referenceValue);

            // The index is handled after every other placeholder. An index value that contains
            // placeholder text is therefore inserted literally and not expanded further.
            result = varIndex is not null
                        ? result.Replace("{varIndex}", varIndex)
                        : result.Replace(" {varIndex}", string.Empty);

            return result;
        }

        /// <summary>
        /// Parameterless builders return the repository text untouched. Any braces in it are not
        /// treated as placeholders here and pass through as written.
        /// </summary>
        public string BuildStartMonitoringShortMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.StartMonitoringShort);
            var result = template;
            return result;
        }

        /// <summary>
        /// Same as the short form but uses the full-message key. BuildStartMonitoringDescription
        /// returns exactly this result.
        /// </summary>
        public string BuildStartMonitoringFullMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.StartMonitoringFull);
            var result = template;
            return result;
        }

        /// <summary>
        /// Start-of-monitoring variant for static parameters. Only the new status is inserted,
        /// because the method takes no previous status.
        /// </summary>
        public string BuildStaticParameterStatusChangedDuringStartMonitoringFullMessage(string blockDescription, string blockStatus,
                                                        string varDescription, string varIndex, string varNewStatus,
                                                        string currentValue, string referenceValue)
        {
            var template = _repository.GetTemplate(HostEventTemplate.StaticParameterStatusChangedDuringStartMonitoringFull);
            var result = template
                        .Replace("{blockDescription}", blockDescription)
                        .Replace("{blockStatus}", blockStatus)
                        .Replace("{varDescription}", varDescription)
                        .Replace("{varNewStatus}", varNewStatus)
                        .Replace("{currentValue}", currentValue)
                        .Replace("{referenceValue}", referenceValue);

            // Same null index rule as the other parameter builders, applied after the value
            // placeholders.
            result = varIndex is not null
                        ? result.Replace("{varIndex}", varIndex)
                        : result.Replace(" {varIndex}", string.Empty);

            return result;
        }

        /// <summary>
        /// Message for a static parameter whose deviation from the reference configuration was
        /// eliminated. It takes the same arguments in the same order as
        /// BuildStaticParameterStatusChangedDuringMonitoringFullMessage and differs only in the
        /// template key.
        /// </summary>
        public string BuildStaticParameterDifferenceFromReferenceConfigurationEliminatedFullMessage(string blockDescription, string blockStatus,
                                                        string varDescription, string varIndex, string varPreviousStatus, string varNewStatus,
                                                        string currentValue, string referenceValue)
        {
            var template = _repository.GetTemplate(HostEventTemplate.StaticParameterDifferenceFromReferenceConfigurationEliminatedFull);
            var result = template
                        .Replace("{blockDescription}", blockDescription)
                        .Replace("{blockStatus}", blockStatus)
                        .Replace("{varDescription}", varDescription)
                        .Replace("{varPreviousStatus}", varPreviousStatus)
                        .Replace("{varNewStatus}", varNewStatus)
                        .Replace("{currentValue}", currentValue)
                        .Replace("{referenceValue}", referenceValue);

            result = varIndex is not null
                        ? result.Replace("{varIndex}", varIndex)
                        : result.Replace(" {varIndex}", string.Empty);

            return result;
        }

        /// <summary>
        /// Full message when monitoring starts because a host was added. The matching short text
        /// comes from BuildStartMonitoringHostAddedShortMessage.
        /// </summary>
        public string BuildStartMonitoringHostAddedFullMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.StartMonitoringHostAddedFull);
            var result = template;
            return result;
        }

        public string BuildStartMonitoringHostReturnedFromServiceModeFullMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.StartMonitoringHostReturnedFromServiceModelFull);
            var result = template;
            return result;
        }

        /// <summary>
        /// Short text for a host status change. BuildChangeStatusName delegates here, so both
        /// return the same string.
        /// </summary>
        public string BuildHostStatusIsChangedShortMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostStatusIsChangedShort);
            var result = template;
            return result;
        }

        /// <summary>
        /// Full status-change text. A null newStatus or description removes that placeholder rather
        /// than failing.
        /// </summary>
        public string BuildHostStatusIsChangedFullMessage(string newStatus, string description)
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostStatusIsChangedFull);
            var result = template
                            .Replace("{newStatus}", newStatus)
                            .Replace("{description}", description);
            return result;
        }

        /// <summary>
        /// Collector failure texts, short and full, take no arguments, so any detail must already
        /// be written into the template.
        /// </summary>
        public string BuildCollectorFailShortMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.CollectorFailShort);
            var result = template;
            return result;
        }

        public string BuildCollectorFailFullMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.CollectorFailFull);
            var result = template;
            return result;
        }

        /// <summary>
        /// The description builders for not connected, not authorized, power off, service mode and
        /// no collector data each return a fixed repository text under its own key.
        /// </summary>
        public string BuildHostNotConnectedDescription()
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostNotConnectedDescription);
            var result = template;
            return result;
        }

        public string BuildHostNotAuthorizedDescription()
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostNotAuthorizedDescription);
            var result = template;
            return result;
        }

        public string BuildHostPowerOffDescription()
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostPowerOffDescription);
            var result = template;
            return result;
        }

        public string BuildHostServiceModeDescription()
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostServiceModeDescription);
            var result = template;
            return result;
        }

        public string BuildHostNoCollectorDataDescription()
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostNoCollectorDataDescription);
            var result = template;
            return result;
        }

        public string BuildStartMonitoringHostBecomeAvailableFullMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.StartMonitoringHostBecomeAvailableFull);
            var result = template;
            return result;
        }

        /// <summary>
        /// The license limitation short text has no placeholders filled here.
        /// </summary>
        public string BuildLicenseLimitationShortMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.LicenseLimitationShort);
            var result = template;
            return result;
        }

        /// <summary>
        /// Counts arrive as strings, so number formatting is left to the caller. Example: the
        /// template "Limit {maxDeviceCount}, found {actualDeviceCount}" with "10" and "12" gives
        /// "Limit 10, found 12".
        /// </summary>
        public string BuildLicenseLimitationFullMessage(string maxDeviceCount, string actualDeviceCount)
        {
            var template = _repository.GetTemplate(HostEventTemplate.LicenseLimitationFull);
            var result = template
                        .Replace("{maxDeviceCount}", maxDeviceCount)
                        .Replace("{actualDeviceCount}", actualDeviceCount);
            return result;
        }

        /// <summary>
        /// Only {commandName} is filled. Any other placeholder in the template stays as written.
        /// </summary>
        public string BuildHostScheduleFinishedShortMessage(string commandName)
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostScheduleFinishedShort);
            var result = template
                        .Replace("{commandName}", commandName);
            return result;
        }

        /// <summary>
        /// Command name, code and result are inserted in that order, each exactly as given.
        /// </summary>
        public string BuildHostScheduleFinishedFullMessage(string commandName, string commandCode, string commandResult)
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostScheduleFinishedFull);
            var result = template
                        .Replace("{commandName}", commandName)
                        .Replace("{commandCode}", commandCode)
                        .Replace("{commandResult}", commandResult);
            return result;
        }

        /// <summary>
        /// The schedule result texts that follow take no arguments, except those that report a
        /// status, power state, schedule name or firmware type.
        /// </summary>
        public string BuildScheduleActionResultSuccessResultMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostScheduleActionResultSuccessResult);
            var result = template;
            return result;
        }

        public string BuildHostScheduleProfileNotFoundResultMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostScheduleProfileNotFoundResult);
            var result = template;
            return result;
        }

        public string BuildHostScheduleActionIsNotSupportedResultMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostScheduleActionIsNotSupportedResult);
            var result = template;
            return result;
        }

        public string BuildHostScheduleControlActionIsNotDefinedResultMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostScheduleControlActionIsNotDefinedResult);
            var result = template;
            return result;
        }

        public string BuildHostScheduleActionIsNotExecutedResultMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostScheduleActionIsNotExecutedResult);
            var result = template;
            return result;
        }

        public string BuildHostScheduleActionExecutionUnknownErrorResultMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostScheduleActionExecutionUnknownErrorResult);
            var result = template;
            return result;
        }

        /// <summary>
        /// JBOD attach and detach each come as a fixed short text and a full text naming model,
        /// device, serial number and tray reference.
        /// </summary>
        public string BuildAttachJbodShortMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.AttachJbodShort);
            var result = template;
            return result;
        }

        /// <summary>
        /// All four values replace their placeholders literally. A null trayRef, for example,
        /// removes "{trayRef}" and leaves the surrounding template text in place.
        /// </summary>
        public string BuildAttachJbodFullMessage(string modelName, string deviceName, string serialNumber, string trayRef)
        {
            var template = _repository.GetTemplate(HostEventTemplate.AttachJbodFull);
            var result = template
                        .Replace("{modelName}", modelName)
                        .Replace("{deviceName}", deviceName)
                        .Replace("{serialNumber}", serialNumber)
                        .Replace("{trayRef}", trayRef);
            return result;
        }

        public string BuildDetachJbodShortMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.DetachJbodShort);
            var result = template;
            return result;
        }

        public string BuildDetachJbodFullMessage(string modelName, string deviceName, string serialNumber, string trayRef)
        {
            var template = _repository.GetTemplate(HostEventTemplate.DetachJbodFull);
            var result = template
                        .Replace("{modelName}", modelName)
                        .Replace("{deviceName}", deviceName)
                        .Replace("{serialNumber}", serialNumber)
                        .Replace("{trayRef}", trayRef);
            return result;
        }

        /// <summary>
        /// This method and the next lack the Build prefix but follow the same fetch-and-replace
        /// pattern as their neighbours.
        /// </summary>
        public string DetachAndDeleteJbodShortMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.DetachAndDeleteJbodShort);
            var result = template;
            return result;
        }

        /// <summary>
        /// Identifiers are passed as strings, so the caller decides how jbodId and parentId are
        /// written.
        /// </summary>
        public string DetachAndDeleteJbodFullMessage(string jbodId,
            string jbodName,
            string parentId,
            string parentName)
        {
            var template = _repository.GetTemplate(HostEventTemplate.DetachAndDeleteJbodFull);
            var result = template
                        .Replace("{jbodId}", jbodId)
                        .Replace("{jbodName}", jbodName)
                        .Replace("{parentId}", parentId)
                        .Replace("{parentName}", parentName);
            return result;
        }

        /// <summary>
        /// Fills only {trayRef}. The value is not checked or validated here.
        /// </summary>
        public string BuildInvalidTrayRefFullMessage(string trayRef)
        {
            var template = _repository.GetTemplate(HostEventTemplate.InvalidTrayRefFull);
            var result = template
                        .Replace("{trayRef}", trayRef);
            return result;
        }

        public string BuildHostStatusShortMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostStatusShort);
            var result = template;
            return result;
        }

        /// <summary>
        /// Fills {status} and {description}. The status-changed full message uses {newStatus}
        /// instead, so the two templates are not interchangeable.
        /// </summary>
        public string BuildHostStatusFullMessage(string status, string description)
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostStatusFull);
            var result = template
                        .Replace("{status}", status)
                        .Replace("{description}", description);
            return result;
        }

        public string BuildMessageFromDeviceShortMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.MessageFromDeviceShort);
            var result = template;
            return result;
        }

        /// <summary>
        /// Rack id, position in rack and the two statuses are all strings inserted without any
        /// formatting.
        /// </summary>
        public string BuildMessageFromDeviceFullMessage(string rackId, string positionInRack, string previousStatus, string newStatus)
        {
            var template = _repository.GetTemplate(HostEventTemplate.MessageFromDeviceFull);
            var result = template
                        .Replace("{rackId}", rackId)
                        .Replace("{positionInRack}", positionInRack)
                        .Replace("{previousStatus}", previousStatus)
                        .Replace("{newStatus}", newStatus);
            return result;
        }

        /// <summary>
        /// Fixed descriptions for the OK, warning and critical host states follow, one template key
        /// each.
        /// </summary>
        public string BuildHostOkDescriptionMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostOkDescription);
            var result = template;
            return result;
        }

        public string BuildHostWarningDescriptionMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostWarningDescription);
            var result = template;
            return result;
        }

        public string BuildHostCriticalDescriptionMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostCriticalDescription);
            var result = template;
            return result;
        }

        /// <summary>
        /// Fixed subject for status-change emails. The general subject builder below wraps caller
        /// content instead.
        /// </summary>
        public string BuildHostStatusChangedNotificationEmailSubjectMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostStatusChangedNotificationEmailSubject);
            var result = template;
            return result;
        }

        /// <summary>
        /// {content} is filled with the caller's text. Example: "Host down" in the template
        /// "[Alert] {content}" yields "[Alert] Host down".
        /// </summary>
        public string BuildNotificationEmailSubjectMessage(string content)
        {
            var template = _repository.GetTemplate(HostEventTemplate.NotificationEmailSubject);
            var result = template
                        .Replace("{content}", content);
            return result;
        }

        /// <summary>
        /// Seven values fill the email body. eventDateTime is already a string, so its date format
        /// and time zone are chosen by the caller.
        /// </summary>
        public string BuildNotificationEmailBodyMessage(string message, string model, string ip, string name, string location, string status, string eventDateTime)
        {
            var template = _repository.GetTemplate(HostEventTemplate.NotificationEmailBody);
            var result = template
                        .Replace("{message}", message)
                        .Replace("{model}", model)
                        .Replace("{ip}", ip)
                        .Replace("{name}", name)
                        .Replace("{location}", location)
                        .Replace("{status}", status)
                        .Replace("{eventDateTime}", eventDateTime);
            return result;    
        }

        /// <summary>
        /// Uses the same seven placeholders in the same order as the email body builder but reads
        /// the Telegram key. Both channels can therefore carry the same data with different
        /// wording.
        /// </summary>
        public string BuildTelegramNotificationTextMessage(string message, string model, string ip, string name, string location, string status, string eventDateTime)
        {
            var template = _repository.GetTemplate(HostEventTemplate.TelegramNotificationText);
            var result = template
                        .Replace("{message}", message)
                        .Replace("{model}", model)
                        .Replace("{ip}", ip)
                        .Replace("{name}", name)
                        .Replace("{location}", location)
                        .Replace("{status}", status)
                        .Replace("{eventDateTime}", eventDateTime);
            return result;    
        }

        public string BuildStartMonitoringHostAddedShortMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.StartMonitoringHostAddedShort);
            var result = template;
            return result;
        }

        public string BuildStartMonitoringHostReturnedFromServiceModeShortMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.StartMonitoringHostReturnedFromServiceModeShort);
            var result = template;
            return result;
        }

        public string BuildStartMonitoringHostBecomeAvailableShortMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.StartMonitoringHostBecomeAvailableShort);
            var result = template;
            return result;
        }

        /// <summary>
        /// Firmware update messages: the start and end short texts are fixed, while the full texts
        /// insert the new version.
        /// </summary>
        public string BuildFirmwareUpdateStartedShortMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.FirmwareUpdateStartedShort);
            var result = template;
            return result;
        }

        /// <summary>
        /// newVersion is inserted as given. The ok, fail and interrupted variants below differ only
        /// in their template key.
        /// </summary>
        public string BuildFirmwareUpdateStartedFullMessage(string newVersion)
        {
            var template = _repository.GetTemplate(HostEventTemplate.FirmwareUpdateStartedFull);
            var result = template
                        .Replace("{newVersion}", newVersion);
            return result;
        }

        public string BuildFirmwareUpdateEndedShortMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.FirmwareUpdateEndedShort);
            var result = template;
            return result;
        }

        public string BuildFirmwareUpdateEndedOkFullMessage(string newVersion)
        {
            var template = _repository.GetTemplate(HostEventTemplate.FirmwareUpdateEndedOkFull);
            var result = template
                        .Replace("{newVersion}", newVersion);
            return result;
        }

        public string BuildFirmwareUpdateEndedFailFullMessage(string newVersion)
        {
            var template = _repository.GetTemplate(HostEventTemplate.FirmwareUpdateEndedFailFull);
            var result = template
                        .Replace("{newVersion}", newVersion);
            return result;
        }

        public string BuildFirmwareUpdateEndedInterruptedFullMessage(string newVersion)
        {
            var template = _repository.GetTemplate(HostEventTemplate.FirmwareUpdateEndedInterruptedFull);
            var result = template
                        .Replace("{newVersion}", newVersion);
            return result;
        }

        /// <summary>
        /// Software added and deleted messages mirror each other: a fixed short text, plus a full
        /// text with model name and IP address.
        /// </summary>
        public string BuildSoftwareAddedShortMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.SoftwareAddedShort);
            var result = template;
            return result;
        }

        public string BuildSoftwareAddedFullMessage(string modelName, string ipAddress)
        {
            var template = _repository.GetTemplate(HostEventTemplate.SoftwareAddedFull);
            var result = template
                        .Replace("{modelName}", modelName)
                        .Replace("{ipAddress}", ipAddress);
            return result;
        }

        public string BuildSoftwareDeletedShortMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.SoftwareDeletedShort);
            var result = template;
            return result;
        }

        public string BuildSoftwareDeletedFullMessage(string modelName, string ipAddress)
        {
            var template = _repository.GetTemplate(HostEventTemplate.SoftwareDeletedFull);
            var result = template
                        .Replace("{modelName}", modelName)
                        .Replace("{ipAddress}", ipAddress);
            return result;
        }

        /// <summary>
        /// Result for a schedule that found the host in a status other than OK. The
        /// WithScheduleName variant also fills {scheduleName} alongside the same two values.
        /// </summary>
        public string BuildHostScheduleHostStatusIsNotOkResultMessage(string status, string fwType)
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostScheduleHostStatusIsNotOkResult);
            var result = template
                .Replace("{status}", status)
                .Replace("{fwType}", fwType);
            return result;
        }

        public string BuildHostScheduleHostStatusIsNotOkWithScheduleNameResultMessage(string status, string scheduleName, string fwType)
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostScheduleHostStatusIsNotOkResultWithScheduleName);
            var result = template
                .Replace("{status}", status)
                .Replace("{scheduleName}", scheduleName)
                .Replace("{fwType}", fwType);
            return result;
        }

        /// <summary>
        /// Power-off result. powerStatus and fwType are inserted as given, and the schedule-name
        /// variant below adds {scheduleName}.
        /// </summary>
        public string BuildHostScheduleHostPowerOffResultMessage(string powerStatus, string fwType)
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostScheduleHostPowerOffResult);
            var result = template
                .Replace("{powerStatus}", powerStatus)
                .Replace("{fwType}", fwType);
            return result;
        }

        public string BuildHostScheduleHostPowerOffWithScheduleNameResultMessage(string powerStatus, string scheduleName, string fwType)
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostScheduleHostPowerOffResultWithScheduleName);
            var result = template
                .Replace("{powerStatus}", powerStatus)
                .Replace("{scheduleName}", scheduleName)
                .Replace("{fwType}", fwType);
            return result;
        }

        public string BuildHostScheduleFailToSetFwUpdateResultMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostScheduleFailToSetFwUpdateResult);
            var result = template;
            return result;
        }

        public string BuildHostScheduleFirmwareUpdateIsInProgressResultMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostScheduleFirmwareUpdateIsInProgressResult);
            var result = template;
            return result;
        }

        /// <summary>
        /// Profile change messages for a schedule: a fixed short text, plus a full text with
        /// schedule name and profile name.
        /// </summary>
        public string BuildHostScheduleProfileChangedShortMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostScheduleProfileChangedShort);
            var result = template;
            return result;
        }

        public string BuildHostScheduleProfileChangedFullMessage(string scheduleName, string profileName)
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostScheduleProfileChangedFull);
            var result = template
                .Replace("{scheduleName}", scheduleName)
                .Replace("{profileName}", profileName);
            return result;
        }

        public string BuildHostScheduleFwCheckShortMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostScheduleFwCheckShort);
            var result = template;
            return result;
        }

        /// <summary>
        /// Firmware check success with schedule name and new version. The fail variant below takes
        /// only the schedule name.
        /// </summary>
        public string BuildHostScheduleFwCheckOkFullMessage(string scheduleName, string newVersion)
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostScheduleFwCheckOkFull);
            var result = template
                .Replace("{scheduleName}", scheduleName)
                .Replace("{newVersion}", newVersion);
            return result;
        }

        public string BuildHostScheduleFwCheckFailResultMessage(string scheduleName)
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostScheduleFwCheckFailResult);
            var result = template
                .Replace("{scheduleName}", scheduleName);
            return result;
        }

        public string BuildHostScheduleRebootActionIsNotFoundResultMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostScheduleRebootActionIsNotFoundResult);
            var result = template;
            return result;
        }

        public string BuildHostScheduleFirmwareUpdateFailedResultMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostScheduleFirmwareUpdateFailedResult);
            var result = template;
            return result;
        }

        /// <summary>
        /// Subject for an alert email. Model name, device name and serial number are placed into
        /// the subject template in that order.
        /// </summary>
        public string BuildNotificationAlertEmailSubjectMessage(
            AlertChange change,
            string modelName,
            string deviceName,
            string serialNumber
        )
        {
            var template = _repository.GetTemplate(HostEventTemplate.NotificationAlertEmailSubject);
            var result = template
                .Replace("{modelName}", modelName)
                .Replace("{deviceName}", deviceName)
                .Replace("{serialNumber}", serialNumber);
            return result;
        }


        /// <summary>
        /// The only builder that skips the repository. The model goes to the Mustache generator
        /// compiled in the constructor, so its member names must match the tags in
        /// NotificationAlertEmailBodyTemplate.txt.
        /// </summary>
        public string BuildNotificationAlertEmailBodyMessage(
            NotificationAlertEmailBodyTemplateModel notificationAlertEmailBodyTemplateModel   
        )
        {
            // Render binds the model's members to the compiled template's tags. The file is not
            // read again.
            var result = _notificationAlertEmailBodyGenerator.Render(notificationAlertEmailBodyTemplateModel);
            return result;
        }

        /// <summary>
        /// Settings messages take a settings kind and, where a file is involved, a file name. Short
        /// and full variants differ only in template key.
        /// </summary>
        public string BuildHostSettingsStartSaveShortMessage(string settingsKind)
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostSettingsStartSaveShort);
            var result = template
                .Replace("{settingsKind}", settingsKind);
            return result;
        }

        public string BuildHostSettingsStartSaveFullMessage(string settingsKind)
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostSettingsStartSaveFull);
            var result = template
                .Replace("{settingsKind}", settingsKind);
            return result;
        }

        /// <summary>
        /// fileName is replaced before settingsKind. The order matters only if one value contains
        /// the other's placeholder text.
        /// </summary>
        public string BuildHostSettingsSavedInRemoteStorageShortMessage(string settingsKind, string fileName)
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostSettingsSavedInRemoteStorageShort);
            var result = template
                .Replace("{fileName}", fileName)
                .Replace("{settingsKind}", settingsKind);
            return result;
        }

        public string BuildHostSettingsSavedInRemoteStorageFullMessage(string settingsKind, string fileName)
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostSettingsSavedInRemoteStorageFull);
            var result = template
                .Replace("{fileName}", fileName)
                .Replace("{settingsKind}", settingsKind);
            return result;
        }

        public string BuildHostSettingsSavedInLocalStorageShortMessage(string settingsKind, string fileName)
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostSettingsSavedInLocalStorageShort);
            var result = template
                .Replace("{fileName}", fileName)
                .Replace("{settingsKind}", settingsKind);
            return result;
        }

        public string BuildHostSettingsSavedInLocalStorageFullMessage(string settingsKind, string fileName)
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostSettingsSavedInLocalStorageFull);
            var result = template
                .Replace("{fileName}", fileName)
                .Replace("{settingsKind}", settingsKind);
            return result;
        }

        /// <summary>
        /// The error text is inserted exactly as given, so whatever message the caller passes
        /// appears verbatim.
        /// </summary>
        public string BuildHostSettingsSaveErrorShortMessage(string settingsKind, string error)
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostSettingsSaveErrorShort);
            var result = template
                .Replace("{error}", error)
                .Replace("{settingsKind}", settingsKind);
            return result;
        }

        public string BuildHostSettingsSaveErrorFullMessage(string settingsKind, string error)
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostSettingsSaveErrorFull);
            var result = template
                .Replace("{error}", error)
                .Replace("{settingsKind}", settingsKind);
            return result;
        }

        /// <summary>
        /// Apply-start messages name the file being applied. The apply error and apply ok messages
        /// below take only the settings kind.
        /// </summary>
        public string BuildHostSettingsStartApplyShortMessage(string settingsKind, string fileName)
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostSettingsStartApplyShort);
            var result = template
                .Replace("{fileName}", fileName)
                .Replace("{settingsKind}", settingsKind);
            return result;
        }

        public string BuildHostSettingsStartApplyFullMessage(string settingsKind, string fileName)
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostSettingsStartApplyFull);
            var result = template
                .Replace("{fileName}", fileName)
                .Replace("{settingsKind}", settingsKind);
            return result;
        }

        public string BuildHostSettingsApplyErrorShortMessage(string settingsKind)
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostSettingsApplyErrorShort);
            var result = template
                .Replace("{settingsKind}", settingsKind);
            return result;
        }

        public string BuildHostSettingsApplyErrorFullMessage(string settingsKind)
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostSettingsApplyErrorFull);
            var result = template
                .Replace("{settingsKind}", settingsKind);
            return result;
        }

        public string BuildHostSettingsApplyOkShortMessage(string settingsKind)
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostSettingsApplyOkShort);
            var result = template
                .Replace("{settingsKind}", settingsKind);
            return result;
        }

        public string BuildHostSettingsApplyOkFullMessage(string settingsKind)
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostSettingsApplyOkFull);
            var result = template
                .Replace("{settingsKind}", settingsKind);
            return result;
        }

        /// <summary>
        /// Reference configuration tracking uses a fixed short text and separate fixed full texts
        /// for turning tracking off and on.
        /// </summary>
        public string BuildTrackHostReferenceConfigurationChangedShortMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.TrackHostReferenceConfigurationChangedShort);
            var result = template;
            return result;
        }

        public string BuildTrackHostReferenceConfigurationTurnedOffFullMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.TrackHostReferenceConfigurationTurnedOffFull);
            var result = template;
            return result;
        }

        public string BuildTrackHostReferenceConfigurationTurnedOnFullMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.TrackHostReferenceConfigurationTurnedOnFull);
            var result = template;
            return result;
        }

        /// <summary>
        /// Per-host schedule start. The short text names the host by model and serial number.
        /// </summary>
        public string BuildHostSchedulePerHostStartedShortMessage(string modelName, string serialNumber)
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostSchedulePerHostStartedShort);
            var result = template
                .Replace("{modelName}", modelName)
                .Replace("{serialNumber}", serialNumber);
            return result;
        }

        /// <summary>
        /// devices is one preformatted string, so combining several device names into it is done by
        /// the caller.
        /// </summary>
        public string BuildHostSchedulePerHostStartedFullMessage(string scheduleName, string scheduleCommand, string devices)
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostSchedulePerHostStartedFull);
            var result = template
                .Replace("{scheduleName}", scheduleName)
                .Replace("{scheduleCommand}", scheduleCommand)
                .Replace("{devices}", devices);
            return result;
        }

        /// <summary>
        /// The immediate variant takes the same arguments in the same order and differs only in
        /// template key.
        /// </summary>
        public string BuildHostSchedulePerHostStartedImmediatelyFullMessage(string scheduleName, string scheduleCommand, string devices)
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostSchedulePerHostStartedImmediatelyFull);
            var result = template
                .Replace("{scheduleName}", scheduleName)
                .Replace("{scheduleCommand}", scheduleCommand)
                .Replace("{devices}", devices);
            return result;
        }

        public string BuildHostFwUpdateDescription()
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostFwUpdateDescription);
            var result = template;
            return result;
        }

        /// <summary>
        /// Fills a single placeholder with the firmware type. The schedule variant below also fills
        /// the schedule name first.
        /// </summary>
        public string BuildHostMovedToFwUpdateMessage(string fwType)
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostMovedToFwUpdate);
            var result = template.Replace("{fwType}", fwType);
            return result;
        }

        public string BuildHostMovedToFwUpdateByScheduleMessage(string scheduleName, string fwType)
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostMovedToFwUpdateBySchedule);
            var result = template.
                Replace("{scheduleName}", scheduleName).
                Replace("{fwType}", fwType);
            return result;
        }

        public string BuildScheduleHostMovedToFwUpdateShortMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.ScheduleHostMovedToFwUpdateShort);
            var result = template;
            return result;
        }

        /// <summary>
        /// Schedule-driven move to firmware update, identifying the host by model and serial number
        /// and naming the firmware type.
        /// </summary>
        public string BuildScheduleHostMovedToFwUpdateFullMessage(string modelName, string serialNumber, string fwType)
        {
            var template = _repository.GetTemplate(HostEventTemplate.ScheduleHostMovedToFwUpdateFull);
            var result = template.
                Replace("{modelName}", modelName).
                Replace("{serialNumber}", serialNumber).
                Replace("{fwType}", fwType);
            return result;
        }

        /// <summary>
        /// The failure to move to firmware update has fixed short and full texts with no
        /// placeholders.
        /// </summary>
        public string BuildHostFailedToMoveToFwUpdateShortMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostFailedToMoveToFwUpdateShort);
            var result = template;
            return result;
        }

        public string BuildHostFailedToMoveToFwUpdateFullMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostFailedToMoveToFwUpdateFull);
            var result = template;
            return result;
        }

        /// <summary>
        /// Firmware end messages that carry the schedule name. The new version is replaced before
        /// the schedule name.
        /// </summary>
        public string BuildFirmwareUpdateEndedOkWithScheduleNameFullMessage(string newVersion, string scheduleName)
        {
            var template = _repository.GetTemplate(HostEventTemplate.FirmwareUpdateEndedOkWithScheduleFull);
            var result = template.
                Replace("{newVersion}", newVersion).
                Replace("{scheduleName}", scheduleName);
            return result;
        }

        public string BuildFirmwareUpdateEndedFailWithScheduleNameFullMessage(string newVersion, string scheduleName)
        {
            var template = _repository.GetTemplate(HostEventTemplate.FirmwareUpdateEndedFailWithScheduleFull);
            var result = template.Replace("{newVersion}", newVersion).
                Replace("{scheduleName}", scheduleName);
            return result;
        }

        /// <summary>
        /// GUID check failures come in after-update and after-reboot forms. Each has one form with
        /// host details and one with the schedule name, plus full texts that take only the new
        /// version.
        /// </summary>
        public string BuildGuidCheckFailedAfterFwUpdateResultMessage(string modelName, string serialNumber, string newVersion)
        {
            var template = _repository.GetTemplate(HostEventTemplate.GuidCheckFailedAfterFwUpdate);
            var result = template.
                Replace("{modelName}", modelName).
                Replace("{serialNumber}", serialNumber).
                Replace("{newVersion}", newVersion);
            return result;
        }

        public string BuildGuidCheckFailedAfterFwUpdateWithScheduleNameResultMessage(string scheduleName, string newVersion)
        {
            var template = _repository.GetTemplate(HostEventTemplate.GuidCheckFailedAfterFwUpdateWithScheduleName);
            var result = template.
                Replace("{scheduleName}", scheduleName).
                Replace("{newVersion}", newVersion);
            return result;
        }

        public string BuildGuidCheckFailedAfterRebootResultMessage(string modelName, string serialNumber, string newVersion)
        {
            var template = _repository.GetTemplate(HostEventTemplate.GuidCheckFailedAfterReboot);
            var result = template.
                Replace("{modelName}", modelName).
                Replace("{serialNumber}", serialNumber).
                Replace("{newVersion}", newVersion);
            return result;
        }

        public string BuildGuidCheckFailedAfterRebootWithScheduleNameResultMessage(string scheduleName, string newVersion)
        {
            var template = _repository.GetTemplate(HostEventTemplate.GuidCheckFailedAfterRebootWithScheduleName);
            var result = template.
                Replace("{scheduleName}", scheduleName).
                Replace("{newVersion}", newVersion);
            return result;
        }

        /// <summary>
        /// Fixed short text shared by the GUID check failure events.
        /// </summary>
        public string BuildGuidCheckFailedShortMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.GuidCheckFailedShort);
            var result = template;
            return result;
        }

        public string BuildGuidCheckFailedAfterRebootFullMessage(string newVersion)
        {
            var template = _repository.GetTemplate(HostEventTemplate.GuidCheckFailedAfterRebootFull);
            var result = template.
                Replace("{newVersion}", newVersion);
            return result;
        }

        public string BuildGuidCheckFailedAfterFwUpdateFullMessage(string newVersion)
        {
            var template = _repository.GetTemplate(HostEventTemplate.GuidCheckFailedAfterFwUpdateFull);
            var result = template.
                Replace("{newVersion}", newVersion);
            return result;
        }

        /// <summary>
        /// Firmware check texts not tied to a schedule: the ok text inserts the new version, and
        /// the fail text is fixed.
        /// </summary>
        public string BuildHostFwCheckOkFullMessage(string newVersion)
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostFwCheckOkFull);
            var result = template.
                Replace("{newVersion}", newVersion);
            return result;
        }

        public string BuildHostFwCheckFailFullMessage()
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostFwCheckFailFull);
            var result = template;
            return result;
        }

        /// <summary>
        /// Profile changed after a firmware update. The host form takes only the profile name, and
        /// the schedule form below adds model and serial number.
        /// </summary>
        public string BuildHostProfileChangedAfterFwUpdateFullMessage(string profileName)
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostProfileChangedAfterFwUpdateFull);
            var result = template.
                Replace("{profileName}", profileName);
            return result;
        }

        public string BuildHostScheduleProfileChangedAfterFwUpdateFullMessage(string modelName, string serialNumber, string profileName)
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostScheduleProfileChangedAfterFwUpdateFull);
            var result = template.
                Replace("{modelName}", modelName).
                Replace("{serialNumber}", serialNumber).
                Replace("{profileName}", profileName);
            return result;
        }

        /// <summary>
        /// Service mode descriptions state why a host entered service mode. Only the failed-update
        /// one fills {fwType}.
        /// </summary>
        public string BuildHostServiceModeDueToGuidChangedDescription()
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostServiceModeDueToGuidChangedDescription);
            var result = template;
            return result;
        }

        public string BuildHostServiceModeDueToFwUpdateFailedDescription(string fwType)
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostServiceModeDueToFwUpdateFailedDescription);
            var result = template.Replace("{fwType}", fwType);
            return result;
        }

        public string BuildHostServiceModeDueToFwUpdateInterruptedDescription()
        {
            var template = _repository.GetTemplate(HostEventTemplate.HostServiceModeDueToFwUpdateInterruptedDescription);
            var result = template;
            return result;
        }

        /// <summary>
        /// Raw access to any template by key, with no placeholders filled. The text comes back
        /// exactly as the repository returns it.
        /// </summary>
        public string GetTextFromTemplate(HostEventTemplate template) => _repository.GetTemplate(template);

        /// <summary>
        /// Alias that returns the same text as the status-changed short message.
        /// </summary>
        public string BuildChangeStatusName() => BuildHostStatusIsChangedShortMessage();

        /// <summary>
        /// Fills status, description and parameters for a status change record, each inserted as
        /// given.
        /// </summary>
        public string BuildChangeStatusDescription(string status, string description, string parameters)
        {
            var template = _repository.GetTemplate(HostEventTemplate.ChangeStatusDescription);
            // A null parameters text removes its placeholder.
            var result = template
                .Replace("{status}", status)
                .Replace("{description}", description)
                .Replace("{parameters}", parameters);
            return result;
        }

        /// <summary>
        /// Name for a parameter change event, fetched directly with no substitution.
        /// </summary>
        public string BuildChangeParametersName() => _repository.GetTemplate(HostEventTemplate.ChangeParametersName);

        /// <summary>
        /// Name and description aliases for start monitoring reuse the short and full builders, so
        /// their texts always match.
        /// </summary>
        public string BuildStartMonitoringName() => BuildStartMonitoringShortMessage();

        public string BuildStartMonitoringDescription() => BuildStartMonitoringFullMessage();

        /// <summary>
        /// Registered host events pair a fixed name with a description built by
        /// BuildHostDescription. Activation, deactivation and new host differ only in their two
        /// template keys.
        /// </summary>
        public string BuildRegisteredActivationHostName() => _repository.GetTemplate(HostEventTemplate.RegisteredActivationHostName);

        public string BuildRegisteredActivationHostDescription(Guid guid, string ip, string name, string osVersion, string serialNumber) =>
            BuildHostDescription(HostEventTemplate.RegisteredActivationHostDescription, guid, ip, name, osVersion, serialNumber);

        public string BuildRegisteredDeactivationHostName() => _repository.GetTemplate(HostEventTemplate.RegisteredDeactivationHostName);

        public string BuildRegisteredDeactivationHostDescription(Guid guid, string ip, string name, string osVersion, string serialNumber) =>
            BuildHostDescription(HostEventTemplate.RegisteredDeactivationHostDescription, guid, ip, name, osVersion, serialNumber);

        public string BuildRegisteredNewHostName() => _repository.GetTemplate(HostEventTemplate.RegisteredNewHostName);

        public string BuildRegisteredNewHostDescription(Guid guid, string ip, string name, string osVersion, string serialNumber) =>
            BuildHostDescription(HostEventTemplate.RegisteredNewHostDescription, guid, ip, name, osVersion, serialNumber);

        /// <summary>
        /// Shared by the three registered-host descriptions. The Guid is written with
        /// Guid.ToString(), the 36-character hyphenated form with lowercase hex digits, and the
        /// other four values are inserted as given.
        /// </summary>
        private string BuildHostDescription(HostEventTemplate hostEventTemplate, Guid guid, string ip, string name, string osVersion, string serialNumber)
        {
            var template = _repository.GetTemplate(hostEventTemplate);
            // {guid} is replaced first. A null ip, name, osVersion or serialNumber removes its own
            // placeholder.
            var result = template
                .Replace("{guid}", guid.ToString())
                .Replace("{ip}", ip)
                .Replace("{name}", name)
                .Replace("{osVersion}", osVersion)
                .Replace("{serialNumber}", serialNumber);
            return result;
        }

        /// <summary>
        /// BIOS settings update name and description are fixed texts.
        /// </summary>
        public string BuildHostBiosSettingsUpdatedName() => _repository.GetTemplate(HostEventTemplate.HostBiosSettingsUpdatedName);

        public string BuildHostBiosSettingsUpdatedDescription() => _repository.GetTemplate(HostEventTemplate.HostBiosSettingsUpdatedDescription);

        /// <summary>
        /// For a deviation from the reference configuration, the value can be any object and is
        /// turned to text with its own ToString; a null value removes {value}. Previous value and
        /// both range bounds are passed as null, so their placeholders vanish if the template has
        /// them.
        /// </summary>
        public string BuildConfigurationDeviationEventDescription(string varDescription, int? varIndex, HostStatus status, object value, string referenceValue) =>
            BuildParameterDescription(HostEventTemplate.ConfigurationDeviationEventDescription, varDescription, varIndex, status, value?.ToString(), null, referenceValue, null, null);

        /// <summary>
        /// Restoring the reference configuration mirrors the deviation case, with only the template
        /// key changed.
        /// </summary>
        public string BuildConfigurationRestoreEventDescription(string varDescription, int? varIndex, HostStatus status, object value, string referenceValue) =>
            BuildParameterDescription(HostEventTemplate.ConfigurationRestoreEventDescription, varDescription, varIndex, status, value?.ToString(), null, referenceValue, null, null);

        /// <summary>
        /// Range bounds use the invariant culture, so 2.5 always becomes "2.5" and never "2,5"
        /// under a comma-decimal culture. A missing bound becomes the word "null", as in
        /// BuildReasonOfDynamicParameterWithRangeStatusChangedMessage. No reference value is
        /// passed.
        /// </summary>
        public string BuildOutOfRangeEventDescription(string varDescription, int? varIndex, HostStatus status, string value, string previousValue, double? rangeMin, double? rangeMax) =>
            BuildParameterDescription(HostEventTemplate.OutOfRangeEventDescription, varDescription, varIndex, status, value, previousValue, null,
                rangeMin?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "null", rangeMax?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "null");

        /// <summary>
        /// Return to range passes only the value and the previous value. The reference value and
        /// both bounds are null, so those placeholders are removed.
        /// </summary>
        public string BuildRestoreToRangeEventDescription(string varDescription, int? varIndex, HostStatus status, string value, string previousValue) =>
            BuildParameterDescription(HostEventTemplate.RestoreToRangeEventDescription, varDescription, varIndex, status, value, previousValue, null, null, null);

        /// <summary>
        /// The varIndex rule of the other parameter builders applies: a null index removes " {varIndex}".
        /// </summary>
        private string BuildParameterDescription(HostEventTemplate hostEventTemplate, string varDescription, int? varIndex, HostStatus status,
            string value, string previousValue, string referenceValue, string rangeMin, string rangeMax)
        {
            // The template key decides which of the placeholders actually appear. Any that are
            // absent from the text are simply not found by Replace.
            var template = _repository.GetTemplate(hostEventTemplate);
            // status.ToString("G") writes the enum member name when the value matches a member.
            // The text varies with status, while the other values are inserted as given.
            var result = template
                .Replace("{varDescription}", varDescription)
                .Replace("{status}", status.ToString("G"))
                .Replace("{value}", value)
                .Replace("{previousValue}", previousValue)
                .Replace("{referenceValue}", referenceValue)
                .Replace("{rangeMin}", rangeMin)
                .Replace("{rangeMax}", rangeMax);

            // Here the index is an int?, so its text comes from int.ToString(). With 3, the
            // template "{varDescription} {varIndex}" and "Temp" give "Temp 3". With no value, "
            // {varIndex}" is removed and the result is "Temp".
            result = varIndex.HasValue
                ? result.Replace("{varIndex}", varIndex.Value.ToString())
                : result.Replace(" {varIndex}", string.Empty);

            return result;
        }
    }
}
