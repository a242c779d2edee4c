namespace Vallalin.Common.ApiModels.NetworkStorage
{
    /// <summary>
    /// An NFS share: mounted as Server:Path.
    /// </summary>
    public class NetworkStorage
    {
        public string Server { get; set; }
        public string Path { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
    }
}
