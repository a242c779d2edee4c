namespace Vallalin.Common.ApiModels.Host
{
    public class HostAttributeModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Text, whatever the attribute holds.
        /// </summary>
        public string Value { get; set; }
        public bool Required { get; set; }
        public string SourceVar { get; set; }
    }
}
