/*
 * Plain record of one extra attribute: an id, a parameter name and its value.
 */
namespace Vallalin.Common.HostAdditionalAttribute
{
    public class AdditionalAttributeRecord
    {
        public string Id { get; set; }
        public string ParameterName { get; set; }
        public string ParameterValue { get; set; }
    }
}
