using System.IO;
using System.Threading.Tasks;
using Vallalin.Common.ApiModels;
using Vallalin.Common.ApiModels.UpdateFirmware;
using Vallalin.Dal.DB.Entities;
using Vallalin.SharedLogic.Schedule.ScheduledAction;

namespace Vallalin.SharedLogic.Services.FirmwareUpdate;

public interface IFirmwareUpdateService
{
    /// <summary>
    /// Get some information about last firmware update event (success, failed...) 
    /// </summary>
    /// <param name="hostId"></param>
    /// <returns></returns>
    Task<LastFirmwareUpdateResult> GetLastFirmwareUpdate(int hostId);

    /// <summary>
    /// Get all firmware updates event information as CSV file 
    /// </summary>
    /// <param name="hostId"></param>
    /// <returns></returns>
    Task<VallalinFile> GetAllFirmwareUpdates(int hostId);
    
    /// <summary>
    /// Without hostId the file is validated alone; the result can later be found by reference.
    /// </summary>
    Task<FileUploadAndValidationResult> UploadAndValidate(Stream inputFileStream, string fileName, int? hostId = null);
    /// <summary>
    /// The token names an upload that passed validation.
    /// </summary>
    Task UpdateFirmware(string token);

    /// <summary>
    /// Used only as function called by Schedule functionality
    /// </summary>
    /// <returns></returns>
    Task<ScheduledActionResult> UpdateFirmwareFromSchedule(ScheduleEntity schedule, HostEntity host);
    /// <summary>
    /// Returns null when the reference is unknown.
    /// </summary>
    Task<FileUploadAndValidationResult?> GetFirmwareUpdateInfoByReference(string firmwareUpdateRef);
}
