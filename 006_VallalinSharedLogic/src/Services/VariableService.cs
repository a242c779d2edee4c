/*
 * Keeps the stored variable catalogue in step with a processor state description. For each block,
 * its variables and the variables of its first item group are turned into keys with
 * GlobalUniqueIdManager.GetId. Each key is looked up, ignoring case, among all stored variables;
 * the variable is then created if missing or updated if its metadata differs. EnsureVariables
 * saves new and changed entities in one batch. GetVariables performs the same walk read-only and
 * returns only variables already stored. The remaining methods pass straight through to the
 * repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Repositories.Variable;
using QuasaVo.Processor.State;
using Vallalin.SharedLogic.Types;

namespace Vallalin.SharedLogic.Services;

public class VariableService
{
    private readonly VariableRepository _variableRepository;

    public VariableService(VariableRepository variableRepository) => _variableRepository = variableRepository;

    /// <summary>
    /// Returns one entity per distinct key met in the state, new or existing, whether or not
    /// anything was saved.
    /// </summary>
    public async Task<IList<VariableEntity>> EnsureVariables(StateInfo stateInfo)
    {
        var result = new Dictionary<string, VariableEntity>(StringComparer.InvariantCultureIgnoreCase);
        var existing = await _variableRepository.GetAll().ConfigureAwait(false);
        // ToDictionary throws ArgumentException if two stored variables have GlobalUniqueIds that
        // are equal when case is ignored.
        Dictionary<string, VariableEntity> varMap = existing.ToDictionary(x => x.GlobalUniqueId, y => y, StringComparer.InvariantCultureIgnoreCase);
        var toBeSaved = new List<VariableEntity>();
        foreach(BlockStateInfo objectBlock in stateInfo.ObjectBlocks)
        {
            foreach(VariableStateInfo objectBlockItem in objectBlock.Variables)
            {
                // Block variables pass false here, while the item loop below passes true for the
                // same block and name, so GetId gets a different flag for item variables.
                string key = GlobalUniqueIdManager.GetId(objectBlock.Summary.BlockName, false, objectBlockItem.Name);
                if (!varMap.TryGetValue(key, out VariableEntity existingVar))
                {
                    var variableEntity = CreateVariable(objectBlockItem, false, objectBlock.Summary.BlockName);
                    toBeSaved.Add(variableEntity);
                    // The new entity is also put in varMap, so a name that appears again in the
                    // block takes the existing-variable branch.
                    varMap.Add(key, variableEntity);
                    // Add cannot collide here, because result only ever holds keys that are also
                    // in varMap.
                    result.Add(key, variableEntity);
                }
                else
                {
                    // TryAdd is used because the same key can come up again, later in this block
                    // or as a variable created earlier in this call.
                    result.TryAdd(key, existingVar);
                    // The comparison is made against the entity as already updated, so a repeated
                    // name with identical metadata is not queued for saving twice.
                    if(IsChanged(existingVar, objectBlockItem))
                    {
                        existingVar.BorderConditions = objectBlockItem.BorderConditions;
                        existingVar.Description = objectBlockItem.Description;
                        existingVar.Units = objectBlockItem.Units;
                        existingVar.Type = objectBlockItem.Type.ToString("G");
                        existingVar.Scope = objectBlockItem.Scope;
                        existingVar.UpdateDate = DateTime.UtcNow;
                        toBeSaved.Add(existingVar);
                    }
                }
            }

            if (objectBlock.Items.Any())
            {
                // Only the group of the first Index value, in order of first appearance, is
                // walked. Example: items with Index 0, 1, 0 give the two Index 0 items, and the
                // Index 1 item is skipped.
                var itemsGroupedByIndex = objectBlock.Items.GroupBy(x => x.Index).First();
                foreach(var item in itemsGroupedByIndex.ToList())
                {
                    foreach(VariableStateInfo objectBlockItem in item.Items)
                    {
                        string key = GlobalUniqueIdManager.GetId(objectBlock.Summary.BlockName, true, objectBlockItem.Name);
                        if(!varMap.TryGetValue(key, out VariableEntity existingVar))
                        {
                            var variableEntity = CreateVariable(objectBlockItem, true, objectBlock.Summary.BlockName);
                            toBeSaved.Add(variableEntity);
                            varMap.Add(key, variableEntity);
                            result.Add(key, variableEntity);
                        }
                        else
                        {
                            result.TryAdd(key, existingVar);
                            if (IsChanged(existingVar, objectBlockItem))
                            {
                                existingVar.BorderConditions = objectBlockItem.BorderConditions;
                                existingVar.Description = objectBlockItem.Description;
                                existingVar.Units = objectBlockItem.Units;
                                existingVar.Type = objectBlockItem.Type.ToString("G");
                                existingVar.Scope = objectBlockItem.Scope;
                                existingVar.UpdateDate = DateTime.UtcNow;
                                toBeSaved.Add(existingVar);
                            }
                        }
                    }
                }
            }
        }
        // The repository is called only when at least one entity was created or changed.
        if(toBeSaved.Any())
            await _variableRepository.Save(toBeSaved).ConfigureAwait(false);
        return result.Values.ToList();
    }
        
    /// <summary>
    /// Unlike EnsureVariables, the result is a list, so a name met twice gives the same entity
    /// twice. Names with no stored variable are dropped.
    /// </summary>
    public async Task<IList<VariableEntity>> GetVariables(StateInfo stateInfo)
    {
        var result = new List<VariableEntity>();
        var existing = await _variableRepository.GetAll().ConfigureAwait(false);
        Dictionary<string, VariableEntity> varMap = existing.ToDictionary(x => x.GlobalUniqueId, y => y, StringComparer.InvariantCultureIgnoreCase);
        foreach(BlockStateInfo objectBlock in stateInfo.ObjectBlocks)
        {
            foreach(VariableStateInfo objectBlockItem in objectBlock.Variables)
            {
                string key = GlobalUniqueIdManager.GetId(objectBlock.Summary.BlockName, false, objectBlockItem.Name);
                if(varMap.TryGetValue(key, out VariableEntity existingVar))
                {
                    result.Add(existingVar);
                }
            }

            if (objectBlock.Items.Any())
            {
                var itemsGroupedByIndex = objectBlock.Items.GroupBy(x => x.Index).First();
                foreach(var item in itemsGroupedByIndex.ToList())
                {
                    foreach(VariableStateInfo objectBlockItem in item.Items)
                    {
                        string key = GlobalUniqueIdManager.GetId(objectBlock.Summary.BlockName, true, objectBlockItem.Name);
                        if(varMap.TryGetValue(key, out VariableEntity existingVar))
                        {
                            result.Add(existingVar);
                        }
                    }
                }
            }
        }
        return result;
    }

    /// <summary>
    /// These are pass-through lookups to the repository; no matching or caching happens in this
    /// class.
    /// </summary>
    public Task<VariableEntity> GetVariable(string globalUniqueId)
    {
        return _variableRepository.Get(globalUniqueId);
    }

    public Task<IList<VariableEntity>> GetVariables(ISet<long> variableIds)
    {
        return _variableRepository.Get(variableIds);
    }

    public Task<IList<VariableEntity>> GetVariablesByScope(string scope)
    {
        return _variableRepository.GetByScope(scope);
    }

    public Task<IList<VariableEntity>> GetVariablesByDescription(string? description)
    {
        return _variableRepository.GetAll(description);
    }

    public Task DeleteAll()
    {
        return _variableRepository.DeleteAll();
    }

    /// <summary>
    /// BorderConditions is compared with !=, while the text fields ignore case. A change only in
    /// case, such as "kg" to "KG", is therefore not a change, and the stored text keeps its old
    /// casing.
    /// </summary>
    private static bool IsChanged(VariableEntity existingVar, VariableStateInfo objectBlockItem)
    {
        return
            existingVar.BorderConditions != objectBlockItem.BorderConditions ||
            !string.Equals(existingVar.Description, objectBlockItem.Description, StringComparison.InvariantCultureIgnoreCase) ||
            !string.Equals(existingVar.Type, objectBlockItem.Type.ToString("G"), StringComparison.InvariantCultureIgnoreCase) ||
            !string.Equals(existingVar.Units, objectBlockItem.Units, StringComparison.InvariantCultureIgnoreCase) ||
            !string.Equals(existingVar.Scope, objectBlockItem.Scope, StringComparison.InvariantCultureIgnoreCase);
    }
    /// <summary>
    /// GlobalUniqueId comes from the same GetId call that builds the lookup keys, so a created
    /// entity is found under its key. UpdateDate is left unset.
    /// </summary>
    private static VariableEntity CreateVariable(VariableStateInfo objectVariable, bool items, string blockName) =>
        new()
        {
            CreateDate = DateTime.UtcNow,
            Scope = objectVariable.Scope,
            Units = objectVariable.Units,
            Type = objectVariable.Type.ToString("G"),
            Description = objectVariable.Description,
            GlobalUniqueId = GlobalUniqueIdManager.GetId(blockName, items, objectVariable.Name),
            BorderConditions = objectVariable.BorderConditions
        };
}
