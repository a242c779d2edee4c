/*
 * Reports whether a database update succeeded and names its log file.
 */
namespace Vallalin.Common.ApiModels.UpdateDeviceModelDatabase
{
    public class UpdateDeviceModelDatabaseResult
    {
        public bool Success { get; set; }

        public string LogFileName { get; set; }
    }
}
