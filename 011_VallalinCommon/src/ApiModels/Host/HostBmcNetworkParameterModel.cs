namespace Vallalin.Common.ApiModels.Host
{
    public class HostBmcNetworkParameterModel
    {
        public string Name { get; set; }
        /// <summary>
        /// Text, whatever the parameter's type; Name identifies the parameter.
        /// </summary>
        public string Value { get; set; }
    }
}
