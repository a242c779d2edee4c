/*
 * Writes variable definitions back into a StateInfo for each host configuration not marked
 * Visited. For each such configuration, the variable behind its ArmParameter is taken from the
 * supplied list or, failing that, loaded from the repository. Its global unique id is split into
 * block and variable names, and a VariableStateInfo is built from the stored fields. That entry is
 * appended to the block's plain variables, or to the item group whose index equals the parameter's
 * Index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Repositories.Variable;
using QuasaVo.Processor.State;
using Vallalin.SharedLogic.Types;
using ValueType = Vallalin.Common.Enums.ValueType;

namespace Vallalin.SharedLogic.Services
{
    public class StateJsonActualizationService
    {
        private readonly VariableRepository _variableRepository;

        public StateJsonActualizationService(VariableRepository variableRepository)
        {
            _variableRepository = variableRepository;
        }

        public async Task Actualize(StateInfo stateInfo, IList<HostConfigurationEntity> hostConfigurations, IList<VariableEntity> variables)
        {
            // Duplicate Ids in variables make ToDictionary throw ArgumentException.
            Dictionary<long, VariableEntity> varMapByNumericId = variables.ToDictionary(x => x.Id, y => y);

            foreach (HostConfigurationEntity notVisitedReferenceHostConfiguration in hostConfigurations.Where(x => !x.Visited))
            {
                // Only variables missing from the supplied list cost a repository call.
                if (!varMapByNumericId.TryGetValue(notVisitedReferenceHostConfiguration.ArmParameter.VariableId, out VariableEntity variable))
                {
                    variable = await _variableRepository.Get(notVisitedReferenceHostConfiguration.ArmParameter.VariableId).ConfigureAwait(false);
                }

                var blockName = GlobalUniqueIdManager.GetBlockName(variable.GlobalUniqueId);
                var varName = GlobalUniqueIdManager.GetVarName(variable.GlobalUniqueId);
                // Type is parsed from the stored string while ignoring case. A string that names
                // no ValueType member makes Enum.Parse throw ArgumentException.
                var varStateInfo = new VariableStateInfo
                {
                    Description = variable.Description,
                    Scope = variable.Scope,
                    Name = varName,
                    Type = Enum.Parse<ValueType>(variable.Type, true),
                    BorderConditions = variable.BorderConditions,
                    Units = variable.Units
                };

                BlockStateInfo block = stateInfo.GetBlockByName(blockName);
                // When no block has this name, or when no item has the parameter's index, the
                // variable is dropped without error.
                if (block != null)
                {
                    if (notVisitedReferenceHostConfiguration.ArmParameter.Index.HasValue)
                    {
                        var item = block.Items.FirstOrDefault(x => x.Index == notVisitedReferenceHostConfiguration.ArmParameter.Index);
                        if (item != null)
                        {
                            item.Items.Add(varStateInfo);
                        }
                    }
                    else
                    {
                        block.Variables.Add(varStateInfo);
                    }
                }
            }
        }
    }
}
