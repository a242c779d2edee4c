/*
 * Wraps one firmware update status value.
 */
using Vallalin.Common.Enums;

namespace Vallalin.Common.ApiModels.UpdateFirmware
{
    public class UpdateFirmwareResult
    {
        public FirmwareUpdateStatus Status { get; set; }
    }
}
