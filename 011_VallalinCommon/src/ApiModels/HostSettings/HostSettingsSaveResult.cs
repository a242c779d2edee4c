namespace Vallalin.Common.ApiModels.HostSettings
{
    /// <summary>
    /// Error is null when the settings were saved.
    /// </summary>
    public class HostSettingsSaveResult
    {
        public string Error { get; set; }
    }
}
