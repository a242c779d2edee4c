/*
 * Holds one flag saying whether remote storage is used.
 */
namespace Vallalin.Common.ApiModels
{
    public class DeviceSettingsStorageSettingsModel
    {
        public bool UseRemoteStorage { get; set; }
    }
}
