/*
 * Declares an internal class with no members in the shared-logic extensions namespace.
 */
using Vallalin.Common.ApiModels.Host.Bios;
using Vallalin.Common.ApiModels.Host.BootLoaderSettings;
using Vallalin.Inventory.Data.Commands;
using Vallalin.Inventory.Data.Settings;

namespace Vallalin.SharedLogic.Extensions
{
    internal class HostBiosSettingsUpdateResponseModelExtensions
    {
    }
}
