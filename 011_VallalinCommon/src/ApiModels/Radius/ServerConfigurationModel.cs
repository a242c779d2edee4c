namespace Vallalin.Common.ApiModels.Radius
{
    public class ServerConfigurationModel
    {
        public string Ip { get; set; }
        public int Port { get; set; }
        /// <summary>
        /// The address as in ServerAddressModel, plus the shared secret.
        /// </summary>
        public string Secret { get; set; }
    }
}
