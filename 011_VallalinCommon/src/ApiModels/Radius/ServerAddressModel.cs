namespace Vallalin.Common.ApiModels.Radius
{
    public class ServerAddressModel
    {
        public string Ip { get; set; }
        /// <summary>
        /// Plain int with no range limit here; it is 0 when unset.
        /// </summary>
        public int Port { get; set; }
    }
}
