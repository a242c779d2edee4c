/*
 * Holds a retry timeout in milliseconds together with its allowed minimum and maximum.
 */
namespace Vallalin.Common.ApiModels
{
    public class DynamicCompensationSettingsWithRangeModel
    {
        public int RetryTimeoutInMs { get; set; }
        public int RetryTimeoutMinInMs { get; set; }
        public int RetryTimeoutMaxInMs { get; set; }
    }
}
