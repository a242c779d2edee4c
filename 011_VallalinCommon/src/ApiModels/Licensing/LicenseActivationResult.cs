/*
 * Reports activation success as a flag plus an error string.
 */
namespace Vallalin.Common.ApiModels.Licensing
{
    public class LicenseActivationResult
    {
        public bool Success { get; set; }
        public string Error { get; set; }
    }
}
