/*
 * Holds the current version string and a newer version string.
 */
namespace Vallalin.Common.ApiModels
{
    public class SystemInfoModel
    {
        public string CurrentVersion { get; set; }

        public string NewVersion { get; set; }
    }
}
