/*
 * Decides whether a device reports itself as powered on by collecting the profile's well-known
 * power-status variable through the device model data collector. A profile without that variable
 * yields powered on, no error text and no data. When the variable is collected, two sentinel
 * values and missing or undefined data throw; otherwise the data status alone sets the power
 * state.
 */
using Vallalin.Common.ApiModels;
using Vallalin.Common.Exceptions;
using Vallalin.Common.Profile;
using Vallalin.Common.Types;
using Vallalin.Inventory.ApiValues;
using Vallalin.Inventory.Data;

namespace Vallalin.SharedLogic.Polling.Power;

public static class PowerStatusChecker
{
    public static async Task<(bool PowerStatus, string ErrorText, VariableData VariableData)> Check(HostInfo hostInfo, ProfileInfo profile,
        DynamicCompensationSettingsModel dynamicCompensationSettings,
        DeviceModelDataCollector deviceModelDataCollector, Func<bool> isCancelled = null,
        bool ignoreCache = false)
    {
        VariableData variableData = null;
        // Starting at true makes profiles with no power-status variable count as powered on.
        bool isPowerOn = true;
        string errorText = null;
        if (profile.WellKnownVariables.TryGetValue(WellKnownVariables.PowerStatus, out VariableInfo powerStatsVariable))
        {
            VariableData? powerStatus = await deviceModelDataCollector.CollectVariable(powerStatsVariable, hostInfo, isCancelled, 
                dynamicCompensationSettings, null, ignoreCache).ConfigureAwait(false);

            // A null result, a null value or undefined data all throw below instead of being read
            // as powered off.
            if (powerStatus?.Data?.Value is not null && !powerStatus.Data.IsUndefined)
            {
                variableData = powerStatus;
                // The cast requires a string value; any other type throws InvalidCastException.
                var isPowerOnStr = (string)powerStatus.Data.Value;
                if (isPowerOnStr == "NOT_AUTHORIZED") throw new VallalinNotAuthorizedException("Невозможно подключить к устройству для опроса статуса питания");
                if (isPowerOnStr == "COLLECTOR_FAIL") throw new VallalinException("Неизвестная ошибка при опросе статуса питания устройства");
                // Only Status decides power here: "OK" gives true, anything else gives false and
                // the error text set below.
                isPowerOn = powerStatus.Data.Status == "OK";
            }
            else
            {
                throw new VallalinException("Не удалось выполнить команду опроса статуса питания устройства");
            }

            if (!isPowerOn)
            {
                errorText = "Устройство сообщает, что оно выключено";
            }
        }

        return (isPowerOn, errorText, variableData);
    }
}
