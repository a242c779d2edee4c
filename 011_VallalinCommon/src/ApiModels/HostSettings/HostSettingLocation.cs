namespace Vallalin.Common.ApiModels.HostSettings
{
    /// <summary>
    /// Where a saved settings file lies.
    /// </summary>
    public enum HostSettingLocation
    {
        Local,
        NetworkStorage
    }
}
