/*
 * Holds collected variable values grouped by block name and reshapes one block into lookup maps:
 * object blocks are keyed by variable name, and list blocks by item index and then name. MergeWith
 * appends another collection's lists block by block, and Count totals the entries across all
 * blocks.
 */
using Vallalin.Common.Profile;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Vallalin.Inventory.Data;

public class CollectedDeviceData
{
    public Dictionary<string, List<VariableData>> Data = new Dictionary<string, List<VariableData>>();

    public Dictionary<string, VariableData> ObjectBlockDataToMap(string blockName)
    {
        List<VariableData> list = Data[blockName];
        // ToDictionary throws if two entries in the block share a variable name. The indexer above
        // throws KeyNotFoundException for an unknown block.
        return list.ToDictionary((VariableData vd) => vd.Var.Name);
    }

    public Dictionary<int, Dictionary<string, VariableData>> ListBlockDataToMap(string blockName)
    {
        List<VariableData> list = Data[blockName];
        Dictionary<int, Dictionary<string, VariableData>> idNameMapToValueData = new Dictionary<int, Dictionary<string, VariableData>>();
        foreach (VariableData item in list)
        {
            // Every item of a list block must carry an integer index; a single item without one
            // aborts the whole conversion.
            if (!item.Index.HasValue)
            {
                throw new ArgumentException("nullable indexes within list block! " + blockName + "/" + item.Var.Name);
            }

            int key = item.Index.Value;
            if (!idNameMapToValueData.ContainsKey(key))
            {
                idNameMapToValueData[key] = new Dictionary<string, VariableData>();
            }

            // A repeated index and name pair overwrites the earlier item instead of throwing.
            idNameMapToValueData[key][item.Var.Name] = item;
        }

        return idNameMapToValueData;
    }

    public long Count
    {
        get
        {
            long num = 0L;
            foreach (List<VariableData> value in Data.Values)
            {
                num += value.Count;
            }

            return num;
        }
    }

    /// <summary>
    /// Метод добавляет значения из extraData в this
    /// Доступные значения не убираются
    /// </summary>
    /// <param name="extraData"></param>
    public void MergeWith(CollectedDeviceData extraData)
    {
        foreach (KeyValuePair<string, List<VariableData>> extraBlockEntry in extraData.Data)
        {
            if (!Data.ContainsKey(extraBlockEntry.Key))
            {
                Data[extraBlockEntry.Key] = new List<VariableData>();
            }

            Data[extraBlockEntry.Key].AddRange(extraBlockEntry.Value);
        }
    }
}
