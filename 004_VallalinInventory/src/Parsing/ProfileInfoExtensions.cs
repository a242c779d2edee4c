/*
 * Adds queries to ProfileInfo: gathering the distinct protocols parsed from its action and
 * variable sources, classifying a chassis as passive, and finding a declared action by type.
 */
using Vallalin.Common.Enums;
using Vallalin.Common.Profile;
using Vallalin.Common.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Vallalin.Inventory.Parsing
{
    public static class ProfileInfoExtensions
    {
        public static IEnumerable<string?> GetProtocols(this ProfileInfo profileInfo)
        {
            List<string?> protocols = new List<string?>();

            // Protocols are read from actions, object-block variables, and both the
            // integer-indexed and string-indexed inventory items of every list block.
            foreach(var action in profileInfo.Actions)
            {
                protocols.Add(ProtocolParser.Parse(action.Source));
            }

            foreach(var ob in profileInfo.ObjectBlocks)
            {
                foreach(var vi in ob.Vars)
                {
                    protocols.Add(ProtocolParser.Parse(vi.Source.Source));
                }
            }

            foreach(var lb in profileInfo.ListBlocks)
            {
                foreach(var indexValuesPair in lb.InventoryItems)
                {
                    foreach(var nameValuesPair in indexValuesPair.Value)
                    {
                        protocols.Add(ProtocolParser.Parse(nameValuesPair.Value.Source.Source));
                    }
                }
                foreach(var indexValuesPair in lb.InventoryItemsStr)
                {
                    foreach(var nameValuesPair in indexValuesPair.Value)
                    {
                        protocols.Add(ProtocolParser.Parse(nameValuesPair.Value.Source.Source));
                    }
                }
            }

            // Distinct collapses repeated protocol strings before SkipNulls processes the result,
            // so each protocol appears once however many sources name it.
            return protocols.Distinct().SkipNulls();
        }

        public static bool? IsPassiveChassis(this ProfileInfo profileInfo)
        {
            // A verdict is given only for chassis type None, where a profile with no variables at
            // all counts as passive; every other chassis type returns null, which is distinct from
            // false.
            if (profileInfo.Model.ChassisType == ChassisType.None)
            {
                return !profileInfo.AllVariables.Any();
            }
            return null;
        }

        public static ActionInfo? GetSupportedAction(this ProfileInfo profile, string actionType)
        {
            // The match ignores case, so no match gives null, while two actions whose types match
            // this value (even differing only in case) make SingleOrDefault throw
            // InvalidOperationException.
            var action = profile.Actions.SingleOrDefault(x => string.Equals(x.Type, actionType, System.StringComparison.InvariantCultureIgnoreCase));
            return action;
        }
    }
}
