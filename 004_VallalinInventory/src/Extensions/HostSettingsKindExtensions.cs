/*
 * Maps a settings kind to the action names used to save or apply BIOS and BMC settings.
 */
using System;
using Vallalin.Common.Enums;

namespace Vallalin.Inventory.Extensions
{
    public static class HostSettingsKindExtensions
    {
        public static string ToSaveCommand(this HostSettingsKind settingsKind)
        {
            // Only Bios and Bmc are mapped; any other kind throws NotSupportedException.
            switch (settingsKind)
            {
                case HostSettingsKind.Bios:
                    return ApiValues.Actions.SaveBiosSettings;
                case HostSettingsKind.Bmc:
                    return ApiValues.Actions.SaveBmcSettings;
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Follows the same mapping rules as ToSaveCommand but returns the apply action.
        /// </summary>
        public static string ToApplyCommand(this HostSettingsKind hostSettings)
        {
            switch (hostSettings)
            {
                case HostSettingsKind.Bios:
                    return ApiValues.Actions.ApplyBiosSettings;
                case HostSettingsKind.Bmc:
                    return ApiValues.Actions.ApplyBmcSettings;
                default:
                    throw new NotSupportedException();
            }
        }
    }
}
