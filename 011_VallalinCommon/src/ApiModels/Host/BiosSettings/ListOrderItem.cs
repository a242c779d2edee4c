/*
 * Pairs a parameter name with its integer position in an ordered list.
 */
namespace Vallalin.Common.ApiModels.Host.BiosSettings
{
    public class ListOrderItem
    {
        public string Parameter { get; set; }

        public int Index { get; set; }
    }
}
