/*
 * Describes a list-shaped variable block. It has a numeric index range from StartIndex over Count
 * items, inventory items per numeric index and per string index, and JSON view items per numeric
 * index. The lookup methods index the nested dictionaries directly. Only HaveViewItemForIndex
 * checks that the keys exist first.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Vallalin.Common.Profile
{
    public class ListBlockInfo : VariableBlockBase
    {
        public int StartIndex;
        public int Count;

        /// <summary>
        /// Last index of the range, inclusive: StartIndex 1 and Count 3 give 3, while Count 0 gives
        /// StartIndex - 1.
        /// </summary>
        public int EndIndex
        {
            get { return StartIndex - 1 + Count; }
        }

        public VariableInfo IndexSource { get; set; }

        public Dictionary<int, Dictionary<string, InventoryItemInfo>> InventoryItems =
            new Dictionary<int, Dictionary<string, InventoryItemInfo>>();

        /// <summary>
        /// Items of the list keyed by their string index (not bounded by StartIndex/Count).
        /// </summary>
        public Dictionary<string, Dictionary<string, InventoryItemInfo>> InventoryItemsStr =
            new Dictionary<string, Dictionary<string, InventoryItemInfo>>();
        public Dictionary<int, Dictionary<string, JToken>> ViewItems = new Dictionary<int, Dictionary<string, JToken>>();

        public VariableSource GetVariableSourceForIndex(VariableInfo var, int index)
        {
            // Looks up the index, then the variable's Name, and throws KeyNotFoundException when
            // either has no entry.
            return InventoryItems[index][var.Name].Source;
        }

        public JToken GetViewItemForIndex(string viewItemName, int index)
        {
            return ViewItems[index][viewItemName];
        }

        public bool HaveViewItemForIndex(string viewItemName, int index)
        {
            return ViewItems.ContainsKey(index) &&
                   ViewItems[index].ContainsKey(viewItemName);
        }
    }
}
