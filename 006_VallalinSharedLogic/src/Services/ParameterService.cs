/*
 * Matches the variables declared in a processor StateInfo to stored parameter rows. A block's
 * plain variables map to a parameter with no Index, and each indexed item group's variables map to
 * a parameter carrying that group's Index. Both list methods load all parameters once and resolve
 * each state variable through its global unique id to a VariableEntity. They then look up the
 * parameter by variable id and index. EnsureParameters also creates and saves the missing ones,
 * while GetParameters only returns those it finds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Repositories.Parameter;
using QuasaVo.Processor.State;
using Vallalin.SharedLogic.Types;

namespace Vallalin.SharedLogic.Services
{
    public class ParameterService
    {
        /// <summary>
        /// Repository that supplies all stored parameters, single lookups and batch saves.
        /// </summary>
        private readonly ParameterRepository _parameterRepository;

        public ParameterService(ParameterRepository parameterRepository)
        {
            _parameterRepository = parameterRepository;
        }

        /// <summary>
        /// Returns one parameter per state variable in traversal order, reusing stored ones and
        /// creating the rest. The caller's variables list must contain every variable named in the
        /// state, otherwise the dictionary lookup throws KeyNotFoundException.
        /// </summary>
        public async Task<IList<ParameterEntity>> EnsureParameters(IList<VariableEntity> variables, StateInfo stateInfo)
        {
            var result = new List<ParameterEntity>();
            // All parameters are loaded once and searched in memory for every state variable, so
            // entities created during this call are not in this list.
            IList<ParameterEntity> existing = await _parameterRepository.GetAll();

            // Keys compare without regard to case, so two variables whose ids differ only in case
            // make ToDictionary throw ArgumentException.
            var varMap = variables.ToDictionary(x => x.GlobalUniqueId, y => y, StringComparer.InvariantCultureIgnoreCase);

            // Collects only the new entities, so one batch save after the loops covers them all.
            var toBeSaved = new List<ParameterEntity>();
            foreach (BlockStateInfo objectBlock in stateInfo.ObjectBlocks)
            {
                foreach (VariableStateInfo objectBlockItem in objectBlock.Variables)
                {
                    // Block-level variables use the non-indexed id form (false), and the match
                    // below requires a parameter whose Index has no value.
                    var id = GlobalUniqueIdManager.GetId(objectBlock.Summary.BlockName, false, objectBlockItem.Name);
                    var dbVar = varMap[id];

                    var existingParam = existing.FirstOrDefault(x => x.VariableId == dbVar.Id && !x.Index.HasValue);
                    if (existingParam == null)
                    {
                        var param = new ParameterEntity
                        {
                            VariableId = dbVar.Id,
                        };
                        toBeSaved.Add(param);
                        // New entities go into the result at once, before they are saved, so the
                        // result order stays the same as the state's traversal order.
                        result.Add(param);
                    }
                    else
                    {
                        result.Add(existingParam);
                    }
                }
                foreach (var objectBlockItems in objectBlock.Items)
                {
                    foreach (VariableStateInfo objectBlockItem in objectBlockItems.Items)
                    {
                        // Item variables use the indexed id form (true). One variable appearing in
                        // items with indexes 0 and 1 yields two parameters with the same
                        // VariableId, one with Index 0 and one with Index 1.
                        var id = GlobalUniqueIdManager.GetId(objectBlock.Summary.BlockName, true, objectBlockItem.Name);
                        var dbVar = varMap[id];
                        var existingParam = existing.FirstOrDefault(x => x.VariableId == dbVar.Id && x.Index == objectBlockItems.Index);
                        if (existingParam == null)
                        {
                            var param = new ParameterEntity
                            {
                                VariableId = dbVar.Id,
                                Index = objectBlockItems.Index
                            };
                            toBeSaved.Add(param);
                            result.Add(param);
                        }
                        else
                        {
                            result.Add(existingParam);
                        }
                    }
                }
            }
            // Skips the repository call when every parameter already existed.
            if (toBeSaved.Any())
            {
                await _parameterRepository.Save(toBeSaved).ConfigureAwait(false);
            }
            return result;
        }

        /// <summary>
        /// Read-only counterpart of EnsureParameters with the same traversal and lookups. Variables
        /// without a stored parameter are left out, so the result can be shorter than the number of
        /// state variables, and nothing is written.
        /// </summary>
        public async Task<IList<ParameterEntity>> GetParameters(IList<VariableEntity> variables, StateInfo stateInfo)
        {
            var result = new List<ParameterEntity>();
            IList<ParameterEntity> existing = await _parameterRepository.GetAll();

            var varMap = variables.ToDictionary(x => x.GlobalUniqueId, y => y, StringComparer.InvariantCultureIgnoreCase);

            foreach (BlockStateInfo objectBlock in stateInfo.ObjectBlocks)
            {
                foreach (VariableStateInfo objectBlockItem in objectBlock.Variables)
                {
                    var id = GlobalUniqueIdManager.GetId(objectBlock.Summary.BlockName, false, objectBlockItem.Name);
                    var dbVar = varMap[id];

                    var existingParam = existing.FirstOrDefault(x => x.VariableId == dbVar.Id && !x.Index.HasValue);
                    if (existingParam != null)
                    {
                        result.Add(existingParam);
                    }
                }
                foreach (var objectBlockItems in objectBlock.Items)
                {
                    foreach (VariableStateInfo objectBlockItem in objectBlockItems.Items)
                    {
                        var id = GlobalUniqueIdManager.GetId(objectBlock.Summary.BlockName, true, objectBlockItem.Name);
                        var dbVar = varMap[id];
                        var existingParam = existing.FirstOrDefault(x => x.VariableId == dbVar.Id && x.Index == objectBlockItems.Index);
                        if (existingParam != null)
                        {
                            result.Add(existingParam);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Passes a single lookup by variable id and optional index straight to the repository.
        /// </summary>
        public Task<ParameterEntity> GetParameter(long variableId, int? index)
        {
            return _parameterRepository.Get(variableId, index);
        }
    }
}
