using Vallalin.Common.Enums;

namespace Vallalin.Inventory.Data.State
{
    public class ListBlockItemSummary
    {
        public HostStatus Status { get; set; }
        /// <summary>
        /// Оптимизация объема передаваемых данных - блок находтися в целом объекте: что в списке - элемент
        /// </summary>
        public int Index { get; set; }
        /// <summary>
        /// Instance...
        /// </summary>
        public string StringIndex { get; set; }
    }
}
