/*
 * Periodically compares free disk space with total disk space and records a DiskSpaceLow or
 * DiskSpaceOk system event when the free percentage crosses a threshold. The constructor arms a
 * SequentialTimer whose Tick runs OnTimerTick. Each tick reads both disk totals and fetches the
 * latest of the two disk events, and that event together with the current percentage decides
 * whether anything is emitted. Two thresholds give hysteresis: Low uses
 * DiskSpaceConfig.DiskSpaceAnalyticPercent and Ok uses DiskSpaceAnalyticHighFreeSpacePercent, so a
 * rate between them emits nothing.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Threading;
using System.Threading.Tasks;
using Vallalin.Common.Enums;
using Vallalin.Dal.DB.Entities;
using Vallalin.Common.ApiModels;
using Vallalin.Common.Extensions;
using Vallalin.Common.Threading;
using Vallalin.Common.Utils;
using Vallalin.Dal.Repositories.SystemEvent;
using Vallalin.Dal.TextTemplates.SystemEvents;
using Vallalin.Common.Types;

namespace Vallalin.SharedLogic.SystemEvent.Trackers
{
    public class DiskSpaceTracker : IDisposable
{
    private readonly ISystemEventRepository _systemEventRepository;
    private readonly SystemEventMessageBuilder _systemEventMessageBuilder;
    private readonly SystemEventProcessor _systemEventProcessor;
    private readonly SequentialTimer _timer;

    /// <summary>
    /// Read once in the static initializer. A missing key gives 5 minutes, while a value that is
    /// not an integer makes int.Parse throw and the type fails to initialize.
    /// </summary>
    private static readonly TimeSpan DiskSpaceCheckInternal = ConfigurationManager.AppSettings["DiskSpaceCheckIntervalInMinutes"] != null ?
            TimeSpan.FromMinutes(int.Parse(ConfigurationManager
                .AppSettings["DiskSpaceCheckIntervalInMinutes"])) :
            TimeSpan.FromMinutes(5);

    /// <summary>
    /// Recovery threshold in percent, default 11. DiskSpaceOk is emitted only when the free share
    /// climbs to at least this value after a DiskSpaceLow.
    /// </summary>
    private static readonly int DiskSpaceAnalyticHighFreeSpacePercent =
        ConfigurationManager.AppSettings["DiskSpaceAnalyticHighFreeSpacePercent"] != null
        ? int.Parse(ConfigurationManager.AppSettings["DiskSpaceAnalyticHighFreeSpacePercent"])
        : 11;
    public DiskSpaceTracker(
        ISystemEventRepository systemEventRepository,
        SystemEventMessageBuilder systemEventMessageBuilder,
        SystemEventProcessor systemEventProcessor)
    {
        _systemEventRepository = systemEventRepository;
        _systemEventMessageBuilder = systemEventMessageBuilder;
        _systemEventProcessor = systemEventProcessor;

        _timer = new SequentialTimer();
        _timer.Tick += OnTimerTick;
        _timer.ChangeTimeout(DiskSpaceCheckInternal);
    }

    /// <summary>
    /// Detaching the handler and setting an infinite timeout before disposing keeps further ticks
    /// from running OnTimerTick.
    /// </summary>
    public void Dispose()
    {
        _timer.Tick -= OnTimerTick;
        _timer.ChangeTimeout(Timeout.InfiniteTimeSpan);
        _timer.Dispose();
    }

    private async Task OnTimerTick(SequentialTimer arg)
    {
        double totalSpace = Disk.GetTotalDisksSpaceGb();
        double totalFreeSpace = Disk.GetAvailableFreeDisksSpaceGb();

        SystemEventEntity? latestDiskSpaceEvent = await _systemEventRepository.GetLatest(new HashSet<SystemEventCode>
        {
            SystemEventCode.DiskSpaceLow,
            SystemEventCode.DiskSpaceOk,
        }).ConfigureAwait(false);

        // Free share in percent: 60 GB free of 500 GB gives 12, which meets the default recovery
        // threshold of 11. If both totals are 0 the result is NaN, and neither branch matches.
        var rate = totalFreeSpace / totalSpace * 100;

        // Low is emitted only when no disk event exists yet or the latest one was Ok, so repeated
        // low readings do not add duplicate events.
        if ((latestDiskSpaceEvent == null || latestDiskSpaceEvent.GetCode() == SystemEventCode.DiskSpaceOk)
            && rate < DiskSpaceConfig.DiskSpaceAnalyticPercent)
        {
            SystemEventMessage message = _systemEventMessageBuilder.Build(SystemEventCode.DiskSpaceLow, nameParameters: null,
                new System.Collections.Generic.Dictionary<string, string>
                {
                        { "{x}",   DiskSpaceConfig.DiskSpaceAnalyticPercent.ToString() },
                });
            
            await _systemEventProcessor.Process(
                SystemEventCode.DiskSpaceLow,
                message.Name,
                message.Description,
                SystemEventSeverity.Error).ConfigureAwait(false);
        }
        else if (latestDiskSpaceEvent != null && latestDiskSpaceEvent.GetCode() == SystemEventCode.DiskSpaceLow
            && rate >= DiskSpaceAnalyticHighFreeSpacePercent)
        {
            // Reached only after a prior Low. Both the name parameters and the description
            // parameters fill {x} with the low threshold, not the recovery threshold.
            SystemEventMessage message = _systemEventMessageBuilder.Build(SystemEventCode.DiskSpaceOk, 
                new System.Collections.Generic.Dictionary<string, string>
                {
                        { "{x}",   DiskSpaceConfig.DiskSpaceAnalyticPercent.ToString() },
                },
                new System.Collections.Generic.Dictionary<string, string>
                {
                        { "{x}", DiskSpaceConfig.DiskSpaceAnalyticPercent.ToString() },
                });

            await _systemEventProcessor.Process(
                SystemEventCode.DiskSpaceOk,
                message.Name,
                message.Description,
                SystemEventSeverity.Info).ConfigureAwait(false);
        }
    }

}
}
