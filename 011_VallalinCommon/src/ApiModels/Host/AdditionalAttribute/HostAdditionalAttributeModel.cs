/*
 * Stores one named string attribute, with a long Id, tied to a host by its int HostId.
 */
namespace Vallalin.Common.ApiModels.Host.AdditionalAttribute
{
    public class HostAdditionalAttributeModel
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public int HostId { get; set; }
    }
}
