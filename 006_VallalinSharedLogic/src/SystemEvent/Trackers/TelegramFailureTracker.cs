/*
 * Watches recent Telegram delivery outcomes and raises or clears a failure system event. A
 * SequentialTimer calls OnTimerTick, and each tick loads the messages with Ok or Fail status from
 * the configured window and works out the failure percentage against the configured threshold. The
 * latest of the two analytic events serves as the stored state. So Active is emitted only when
 * moving from none or Inactive, and Inactive only when moving from Active. Dispose detaches and
 * stops the timer.
 */
using VallalinTelegramMessageStatus = Vallalin.Dal.DB.Enums.TelegramMessageStatus;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Vallalin.Common.Threading;
using Vallalin.Dal.Repositories.SystemEvent;
using Vallalin.Dal.Repositories.TelegramMessage;
using Vallalin.Dal.TextTemplates.SystemEvents;
using Vallalin.SharedLogic.Services.Telegram;

namespace Vallalin.SharedLogic.SystemEvent.Trackers;

public class TelegramFailureTracker : IDisposable
{
    /// <summary>
    /// Read once when the type initializes, with 30 minutes when the setting is absent. A
    /// non-integer value makes int.Parse throw, which fails type initialization.
    /// </summary>
    private static readonly TimeSpan TelegramOkFailAnalyticRangeInMinutes =
        ConfigurationManager.AppSettings["TelegramOkFailAnalyticRangeInMinutes"] != null
            ? TimeSpan.FromMinutes(int.Parse(ConfigurationManager.AppSettings["TelegramOkFailAnalyticRangeInMinutes"]!))
            : TimeSpan.FromMinutes(30);
    
    /// <summary>
    /// Percentage threshold, 50 when the setting is absent. Raising needs a rate strictly above it,
    /// while clearing needs a rate at or below it.
    /// </summary>
    private static readonly int TelegramOkFailAnalyticPercent =
        ConfigurationManager.AppSettings["TelegramOkFailAnalyticPercent"] != null
            ? int.Parse(ConfigurationManager.AppSettings["TelegramOkFailAnalyticPercent"]!)
            : 50;
    
    private readonly TelegramMessageRepository _telegramMessageRepository;
    private readonly ISystemEventRepository _systemEventRepository;
    private readonly SystemEventProcessor _systemEventProcessor;
    private readonly SystemEventMessageBuilder _systemEventMessageBuilder;
    private readonly TelegramBotSettingsService _telegramBotSettingsService;
    private readonly SequentialTimer _timer;
    
    public TelegramFailureTracker(TelegramMessageRepository telegramMessageRepository, ISystemEventRepository systemEventRepository,
        SystemEventProcessor systemEventProcessor, SystemEventMessageBuilder systemEventMessageBuilder,
        TelegramBotSettingsService telegramBotSettingsService)
    {
        _telegramMessageRepository = telegramMessageRepository;
        _systemEventRepository = systemEventRepository;
        _systemEventProcessor = systemEventProcessor;
        _systemEventMessageBuilder = systemEventMessageBuilder;
        _telegramBotSettingsService = telegramBotSettingsService;
        _timer = new SequentialTimer();
        _timer.Tick += OnTimerTick;
        // The tick interval is fixed here; only the window and the threshold come from settings.
        _timer.ChangeTimeout(TimeSpan.FromMinutes(5)); //default value
    }

    /// <summary>
    /// Detaches the handler, sets an infinite timeout on the timer, and only then disposes it.
    /// </summary>
    public void Dispose()
    {
        _timer.Tick -= OnTimerTick;
        _timer.ChangeTimeout(Timeout.InfiniteTimeSpan);
        _timer.Dispose();
    }

    private async Task OnTimerTick(SequentialTimer arg)
    {
        // The window ends at the current UTC time and reaches back by the configured span. Only Ok
        // and Fail count, so messages with any other status are left out of the denominator.
        var telegramMessages = await _telegramMessageRepository.Get(
            DateTime.UtcNow.Subtract(TelegramOkFailAnalyticRangeInMinutes),
            new HashSet<VallalinTelegramMessageStatus>
            {
                VallalinTelegramMessageStatus.Ok,
                VallalinTelegramMessageStatus.Fail
            }).ConfigureAwait(false);

        // With no messages in the window, no rate is computed and no event is emitted, so an
        // active failure state stays in place until messages arrive.
        if (telegramMessages.Any())
        {
            // Casting to double before dividing avoids integer division: 3 failures out of 8 give
            // 37.5, where int arithmetic would give 0.
            var rateOfFailure = (double)telegramMessages.Count(x => x.GetStatus() == VallalinTelegramMessageStatus.Fail) / telegramMessages.Count * 100;

            var latestTelegramSystemEvent = await _systemEventRepository.GetLatest(new HashSet<Common.Enums.SystemEventCode>
            {
                Common.Enums.SystemEventCode.TelegramFailureAnalyticActive, Common.Enums.SystemEventCode.TelegramFailureAnalyticInactive
            });
            // With a 50 threshold and a 60 rate, a missing or Inactive latest event leads to a
            // Critical Active event. The next tick at 60 then sees Active as latest and emits
            // nothing.
            if ((latestTelegramSystemEvent == null || latestTelegramSystemEvent.GetCode() == Vallalin.Common.Enums.SystemEventCode.TelegramFailureAnalyticInactive)
                && rateOfFailure > TelegramOkFailAnalyticPercent)
            {
                var telegramBot = await _telegramBotSettingsService.GetSettings();
                // The bot's token fills the "{token}" placeholder in the event text.
                var systemEvent = _systemEventMessageBuilder.Build(Vallalin.Common.Enums.SystemEventCode.TelegramFailureAnalyticActive,
                    data: new Dictionary<string, string>
                    {
                        {"{token}", telegramBot.Token}
                    });
                await _systemEventProcessor.Process(Common.Enums.SystemEventCode.TelegramFailureAnalyticActive, systemEvent.Name, systemEvent.Description, Vallalin.Common.Enums.SystemEventSeverity.Critical)
                    .ConfigureAwait(false);
            }
            else if (latestTelegramSystemEvent != null && latestTelegramSystemEvent.GetCode() == Vallalin.Common.Enums.SystemEventCode.TelegramFailureAnalyticActive
                                                       && rateOfFailure <= TelegramOkFailAnalyticPercent)
            {
                // Clears only after an earlier Active. A rate of exactly 50 against a 50 threshold
                // counts as recovered and is recorded with Info severity.
                var systemEvent = _systemEventMessageBuilder.Build(Vallalin.Common.Enums.SystemEventCode.TelegramFailureAnalyticInactive);
                await _systemEventProcessor.Process(Common.Enums.SystemEventCode.TelegramFailureAnalyticInactive, systemEvent.Name, systemEvent.Description, Vallalin.Common.Enums.SystemEventSeverity.Info)
                    .ConfigureAwait(false);
            }
        }
    }
}
