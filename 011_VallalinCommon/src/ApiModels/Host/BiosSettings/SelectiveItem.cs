/*
 * Pairs a parameter name with an integer index, the same shape as ListOrderItem.
 */
namespace Vallalin.Common.ApiModels.Host.BiosSettings
{
    public class SelectiveItem
    {
        public string Parameter { get; set; }

        public int Index { get; set; }
    }
}
