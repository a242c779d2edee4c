/*
 * Looks up blocks and variables in a StateInfo by global unique id, block name or variable name.
 * Each lookup scans blocks in list order, returns the first match, and returns null when nothing
 * matches.
 */
using System;
using Vallalin.SharedLogic.Types;

namespace QuasaVo.Processor.State;

public static class StateInfoExtension
{
    /// <summary>
    /// Rebuilds each candidate's id from its block name, a list flag and its name through
    /// GlobalUniqueIdManager.GetId, then compares it with ==, which is ordinal and case-sensitive.
    /// A null index searches only block-level variables; any other index searches list items whose
    /// Index equals it.
    /// </summary>
    public static VariableStateInfo GetVariable(this StateInfo stateInfo, string globalUniqueId, int? index)
    {
        foreach (var objectBlock in stateInfo.ObjectBlocks)
        {
            if (index == null)
            {
                foreach (var variableStateInfo in objectBlock.Variables)
                {
                    var id = GlobalUniqueIdManager.GetId(objectBlock.Summary.BlockName, false, variableStateInfo.Name);

                    if (id  == globalUniqueId)
                    {
                        return variableStateInfo;
                    }
                }
            }
            else
            {
                foreach (var listBlock in objectBlock.Items)
                {
                    foreach (var variableStateInfo in listBlock.Items)
                    {
                        var id = GlobalUniqueIdManager.GetId(objectBlock.Summary.BlockName, true, variableStateInfo.Name);

                        if (id  == globalUniqueId && index == listBlock.Index)
                        {
                            return variableStateInfo;
                        }
                    }
                }
            }
        }

        return null;
    }
    
    public static BlockStateInfo GetBlockByName(this StateInfo stateInfo, string blockName)
    {
        foreach (var objectBlock in stateInfo.ObjectBlocks)
        {
            // Names match ignoring case, so of two blocks whose names differ only in case, the
            // first wins.
            if (string.Equals(objectBlock.Summary.BlockName, blockName, StringComparison.InvariantCultureIgnoreCase))
            {
                return objectBlock;
            }
        }

        return null;
    }

    public static VariableStateInfo GetVariableByName(this StateInfo stateInfo, string name)
    {
        foreach (var objectBlock in stateInfo.ObjectBlocks)
        {
            foreach (var variableStateInfo in objectBlock.Variables)
            {
                // Stored names are lowercased and trimmed, but the argument is only compared
                // ignoring case, so an argument with surrounding spaces never matches. Within each
                // block, block-level variables are tried before list items.
                if (string.Equals(variableStateInfo.Name.ToLowerInvariant().Trim(), name, StringComparison.InvariantCultureIgnoreCase))
                {
                    return variableStateInfo;
                }
            }

            foreach (var listBlock in objectBlock.Items)
            {
                foreach (var variableStateInfo in listBlock.Items)
                {
                    if (string.Equals(variableStateInfo.Name.ToLowerInvariant().Trim(), name, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return variableStateInfo;
                    }
                }
            }
        }

        return null;
    }
}
