/*
 * Holds one retry timeout, in milliseconds, as an integer.
 */
namespace Vallalin.Common.ApiModels
{
    public class DynamicCompensationSettingsModel
    {
        public int RetryTimeoutInMs { get; set; }
    }
}
