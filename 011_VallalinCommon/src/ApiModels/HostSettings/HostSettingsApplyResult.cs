namespace Vallalin.Common.ApiModels.HostSettings
{
    /// <summary>
    /// Error is null when the settings were applied.
    /// </summary>
    public class HostSettingsApplyResult
    {
        public string Error { get; set; }
    }
}
