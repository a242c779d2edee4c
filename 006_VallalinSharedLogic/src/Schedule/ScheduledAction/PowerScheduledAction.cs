/*
 * Wraps a power-type profile action for one host as a scheduled action. The host info is built
 * once in the constructor and shared by both delegates. Action runs the profile action and returns
 * an empty result. ControlAction is created only when the parsed action info defines a control
 * action.
 */
using System;
using System.Threading.Tasks;
using Vallalin.Common.Profile;
using Vallalin.Common.Services.Config;
using Vallalin.Dal.DB.Entities;
using Vallalin.Inventory.DeviceModels;
using Vallalin.SharedLogic.Polling;

namespace Vallalin.SharedLogic.Schedule.ScheduledAction;

internal class PowerScheduledAction : IScheduledAction
{
    public PowerScheduledAction(HostEntity host, ActionInfo actionInfo, DeviceModelDataCollector deviceModelDataCollector,
        HostInfoFactory hostInfoFactory,
        ConfigService configService)
    {
        // Built once here, not on each call, so Action and ControlAction both use the same host
        // info.
        var hostInfo = hostInfoFactory.Create(host, configService.IpmiToolPath);
        Action = async () =>
        {
            await deviceModelDataCollector.RunAction(hostInfo, actionInfo).ConfigureAwait(false);

            // Runs only if RunAction completes without throwing. It drops the collector's cached
            // data for this hostname, so later reads are not served values from before the power
            // action.
            deviceModelDataCollector.ClearCacheForHost(hostInfo.Hostname);
            return new ScheduledActionResult();
        };

        var scheduledActionInfo = ScheduledTaskActionInfo.Parse(actionInfo);
        // With no control action, ControlAction and both validation timings stay null.
        if (scheduledActionInfo.ControlAction != null)
        {
            ValidateIntervalMins = scheduledActionInfo.ValidateIntervalMins;
            ValidateMaxTimeMins = scheduledActionInfo.ValidateMaxTimeMins;
            ControlAction = async () =>
            {
                var controlResult = await deviceModelDataCollector
                    .RunControlAction(hostInfo, scheduledActionInfo.ControlAction).ConfigureAwait(false);
                deviceModelDataCollector.ClearCacheForHost(hostInfo.Hostname);
                return controlResult;
            };
        }
    }

    public Func<Task<ScheduledActionResult>> Action { get; }
    public Func<Task<bool>> ControlAction { get; }
    public int? ValidateIntervalMins { get; }
    public int? ValidateMaxTimeMins { get; }
}
