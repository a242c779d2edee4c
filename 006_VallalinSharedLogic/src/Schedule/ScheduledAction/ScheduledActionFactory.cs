/*
 * Chooses the scheduled action implementation from a schedule's command. Firmware updates go to
 * FirmwareUpdateScheduledAction. PowerOn, PowerOff and Reload become a PowerScheduledAction built
 * from the matching action in the host's profile. Every other case returns null, so callers must
 * check for null before running anything.
 */
using System.Linq;
using Vallalin.Common.Enums;
using Vallalin.Common.Profile;
using Vallalin.Common.Services.Config;
using Vallalin.Dal.DB.Entities;
using Vallalin.Inventory;
using ApiValues = Vallalin.Inventory.ApiValues;
using Vallalin.Inventory.DeviceModels;
using Vallalin.SharedLogic.Polling;
using Vallalin.SharedLogic.Services.FirmwareUpdate;

namespace Vallalin.SharedLogic.Schedule.ScheduledAction;

public class ScheduledActionFactory
{
    private readonly IFirmwareUpdateService _firmwareUpdateService;
    private readonly DeviceModelDataCollector _deviceModelDataCollector;
    private readonly HostInfoFactory _hostInfoFactory;
    private readonly ConfigService _configService;

    public ScheduledActionFactory(IFirmwareUpdateService firmwareUpdateService,
        DeviceModelDataCollector deviceModelDataCollector, 
        HostInfoFactory hostInfoFactory,
        ConfigService configService)
    {
        _firmwareUpdateService = firmwareUpdateService;
        _deviceModelDataCollector = deviceModelDataCollector;
        _hostInfoFactory = hostInfoFactory;
        _configService = configService;
    }

    public IScheduledAction Create(HostEntity host, ScheduleEntity schedule, ProfileInfo profile)
    {
        // The command alone decides the branch. The host and profile are used only by the branch
        // that is picked.
        var command = schedule.GetCommand();

        switch (command)
        {
            case ScheduleCommand.FirmwareUpdate:
                return new FirmwareUpdateScheduledAction(schedule, host, _firmwareUpdateService);
            case ScheduleCommand.PowerOn:
            case ScheduleCommand.PowerOff:
            case ScheduleCommand.Reload:
                {
                    var actionType = GetPowerActionType(command);
                    // SingleOrDefault returns null when the profile has no matching action, and
                    // throws if it has more than one. For example, a profile defining two Reload
                    // actions makes Create throw for a Reload schedule.
                    var actionInfo = profile.Actions.SingleOrDefault(x =>
                        ScheduledTaskActionInfo.IsActionType(x, actionType));
                    // A profile without the needed action yields null rather than an action, as do
                    // commands outside the cases above.
                    return actionInfo != null
                        ? new PowerScheduledAction(host, actionInfo, _deviceModelDataCollector, _hostInfoFactory, _configService)
                        : null;
                }
            default:
                return null;
        }
    }

    private static string GetPowerActionType(ScheduleCommand command)
    {
        // Reload maps to the Reload action and PowerOn to PowerOn. Every other command falls
        // through to PowerOff, so this mapping is correct only for the three power commands Create
        // passes in.
        return command == ScheduleCommand.Reload ? ApiValues.Actions.Reload :
            (command == ScheduleCommand.PowerOn ? ApiValues.Actions.PowerOn : ApiValues.Actions.PowerOff);
    }
}
