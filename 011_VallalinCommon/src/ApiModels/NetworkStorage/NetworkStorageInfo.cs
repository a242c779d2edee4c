namespace Vallalin.Common.ApiModels.NetworkStorage
{
    /// <summary>
    /// Volumes in GB.
    /// </summary>
    public class NetworkStorageInfo
    {
        public decimal TotalVolume { get; set; }
        public decimal UsedVolume { get; set; }
    }
}
