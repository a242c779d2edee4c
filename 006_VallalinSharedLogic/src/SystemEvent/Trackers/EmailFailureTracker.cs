/*
 * Keeps an in-memory history of email send outcomes and turns the failure rate over a sliding time
 * window into EmailFail and EmailOK system events. Callers record each outcome with AddSuccess or
 * AddFailure and then call Process to evaluate. Process first drops entries older than the window
 * and then compares the failure percentage with a single threshold. It consults the latest stored
 * email event so that each change of state is reported once. Nothing is evaluated until Process is
 * called.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Common.Enums;
using Vallalin.Common.ApiModels;
using Vallalin.Common.Extensions;
using Vallalin.Common.Threading;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Repositories.SystemEvent;

namespace Vallalin.SharedLogic.SystemEvent.Trackers
{
    public class EmailFailureTracker
    {
        private readonly ISystemEventRepository _systemEventRepository;
        private readonly SystemEventProcessor _systemEventProcessor;
        private readonly Vallalin.Dal.TextTemplates.SystemEvents.SystemEventMessageBuilder _systemEventMessageBuilder;

        /// <summary>
        /// Sliding window length, default 30 minutes. Process discards items older than this.
        /// </summary>
        private static readonly TimeSpan EmailOkFailAnalyticRangeInMinutes =
            ConfigurationManager
                    .AppSettings["EmailOkFailAnalyticRangeInMinutes"]
                != null
                ? TimeSpan.FromMinutes(
                int.Parse(ConfigurationManager
                    .AppSettings["EmailOkFailAnalyticRangeInMinutes"]))
                : TimeSpan.FromMinutes(30);

        /// <summary>
        /// EmailFail is raised above this failure percentage, default 50. At or below it, EmailOK
        /// can follow a prior EmailFail.
        /// </summary>
        private static readonly int EmailOkFailAnalyticPercent =
            ConfigurationManager.AppSettings["EmailOkFailAnalyticPercent"] != null
            ? int.Parse(ConfigurationManager.AppSettings["EmailOkFailAnalyticPercent"])
            : 50;

        /// <summary>
        /// Process replaces this list with a filtered copy instead of removing items in place.
        /// </summary>
        private List<EmailTrackedItem> _items = new();

        public EmailFailureTracker(
            ISystemEventRepository systemEventRepository,
            SystemEventProcessor systemEventProcessor,
            Vallalin.Dal.TextTemplates.SystemEvents.SystemEventMessageBuilder systemEventMessageBuilder)
        {
            _systemEventRepository = systemEventRepository;
            _systemEventProcessor = systemEventProcessor;
            _systemEventMessageBuilder = systemEventMessageBuilder;
        }

        public void AddSuccess()
        {
            // Timestamps use local time, which matches the DateTime.Now comparison in Process.
            var item = new EmailTrackedItem(DateTime.Now, true);
            _items.Add(item);
        }

        public void AddFailure()
        {
            var item = new EmailTrackedItem(DateTime.Now, false);
            _items.Add(item);
        }

        public async Task Process()
        {
            // Pruning runs before the rate is computed, so only outcomes inside the window count.
            _items = _items.Where(x => DateTime.Now - x.Timestamp <= EmailOkFailAnalyticRangeInMinutes).ToList();

            // With no recent outcomes there is no rate to judge, so the repository is not queried
            // and no event is emitted.
            if (_items.Any())
            {
                SystemEventEntity? latestEmailSystemEvent = await _systemEventRepository.GetLatest(new HashSet<SystemEventCode>()
                {
                    SystemEventCode.EmailFail,
                    SystemEventCode.EmailOK
                });

                // The cast to double keeps the fraction. For example, 3 failures out of 5 items
                // give 60, which is above the default 50, while 2 failures of 4 give exactly 50,
                // which is not above it.
                var rateOfFailure = _items.Count(x => !x.Ok) / (double) _items.Count * 100;

                // One threshold decides both directions. A rate of 60 with no prior event or a
                // prior EmailOK raises EmailFail, and a rate of 50 after an EmailFail raises
                // EmailOK.
                if ((latestEmailSystemEvent == null || latestEmailSystemEvent.GetCode() == SystemEventCode.EmailOK)
                    && rateOfFailure > EmailOkFailAnalyticPercent)
                {
                    Vallalin.Dal.TextTemplates.SystemEvents.SystemEventMessage message = _systemEventMessageBuilder.Build(SystemEventCode.EmailFail);
                    await _systemEventProcessor.Process(SystemEventCode.EmailFail, message.Name, message.Description, SystemEventSeverity.Error)
                        .ConfigureAwait(false);
                }
                else if (latestEmailSystemEvent != null && latestEmailSystemEvent.GetCode() == SystemEventCode.EmailFail
                    && rateOfFailure <= EmailOkFailAnalyticPercent)
                {
                    Vallalin.Dal.TextTemplates.SystemEvents.SystemEventMessage message = _systemEventMessageBuilder.Build(SystemEventCode.EmailOK);
                    await _systemEventProcessor.Process(SystemEventCode.EmailOK, message.Name, message.Description, SystemEventSeverity.Info)
                        .ConfigureAwait(false);
                }
            }
        }

        private class EmailTrackedItem
        {
            public DateTime Timestamp { get; }
            public bool Ok { get; }

            public EmailTrackedItem(DateTime timestamp, bool ok)
            {
                Timestamp = timestamp;
                Ok = ok;
            }
        }
    }
}
