/*
 * Renders a parsed profile as plain text: a header with model and profile name, and a listing of
 * variables grouped under object blocks and list blocks. Each variable becomes one line holding
 * its scope letter, name and source; for list-block variables the source is replaced by the
 * sources of their inventory items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vallalin.Common;
using Vallalin.Common.Extensions;
using Vallalin.Common.Profile;
using Vallalin.Inventory.DeviceModels;
using Vallalin.Inventory.Parsing;

namespace Vallalin.Inventory.Tools
{
    public class ProfileTextDumper
    {
        public string DumpBasicInfo(ProfileInfo profile)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Model: {profile.Model}");
            sb.AppendLine($"Profile: {profile.Name}");
            return sb.ToString();
        }

        public string DumpVariables(ProfileInfo profile)
        {
            var sb = new StringBuilder();
            foreach(ObjectBlockInfo block in  profile.ObjectBlocks)
            {
                sb.AppendLine($" == BLOCK {block.Name} ==");
                foreach(VariableInfo v in block.Vars)
                {
                    this.DumpVar(sb, v);
                }
            }

            foreach(ListBlockInfo listBlock in  profile.ListBlocks)
            {
                sb.AppendLine($" == LIST BLOCK {listBlock.Name} ==");
                foreach(VariableInfo v in listBlock.Vars)
                {
                    // The block's InventoryItems are keyed by integer index and then by variable
                    // name, and are searched per variable.
                    this.DumpVar(sb, v, listBlock.InventoryItems);
                }
            }

            return sb.ToString();
        }

        private void DumpVar(StringBuilder sb, VariableInfo v, Dictionary<int, Dictionary<string, InventoryItemInfo>>? inventoryItems = null)
        {
            // Source stays null when the variable's Source or its inner Source is null, and a null
            // prints as empty text.
            string? source = v?.Source?.Source;
            // Every item stored under this variable's name, across all indexes, is collected, and
            // their sources replace the variable's own.
            if (inventoryItems != null)
            {
                var items = new List<InventoryItemInfo>();
                foreach(var dct in inventoryItems.Values)
                {
                    foreach(string key in dct.Keys)
                    {
                        if (key == v.Name)
                        {
                            items.Add(dct[key]);
                        }
                    }
                }
                // Each item prints as index:source, preferring the numeric Index over StringIndex;
                // items at indexes 0 and 1 with sources a and b give "0:a; 1:b".
                var selector = items.Select(ii => string.Format("{0}:{1}", ii?.Index?.ToString() ?? ii?.StringIndex, ii?.Source?.Source));
                source = string.Join("; ", selector);
            }
            // The digit-placeholder format only affects IFormattable values, so a string name is
            // written as it is.
            sb.AppendFormat("{0} {1:############} {2}",
                v.Scope.ToSingleChar(),
                v.Name,
                source
            );
            sb.AppendLine();
        }
    }
}
