/*
 * Checks every inventory item by parsing its model and profile JSON and gathers all findings into
 * one InventoryValidationResults: missing names, duplicate model and profile names, duplicate
 * block and variable names, and messages from ProfileValidator. Validate drives the loop over
 * items. ValidateBlock and ValidateBlockVars write into the same result object and into name sets
 * that their caller creates. Model and profile duplicates can span files, so they are reported
 * only after all items have been read.
 */
using Vallalin.Common.Profile;
using Vallalin.Inventory.Parsing;
using Vallalin.Inventory.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Vallalin.Inventory.Validation
{
    public class InventoryValidationResults
    {
        /// <summary>
        /// Every entry added to the four nameless-item lists is always paired with a message, so
        /// this is true whenever any of those lists is non-empty.
        /// </summary>
        public bool HasCriticalProblems
        {
            get
            {
                return CriticalProblems.Any();
            }
        }
        public List<string> CriticalProblems = new List<string>();
        public List<VariableBlockBase> BlocksWithNoNames = new List<VariableBlockBase>();
        public List<VariableInfo> VarsWithNoNames = new List<VariableInfo>();
        public List<ProfileInfo> ProfilesWithNoNames = new List<ProfileInfo>();
        public List<ProfileInfo> ModelsWithNoName = new List<ProfileInfo>();
    }
    public class InventoryValidator
    {
        public async Task<InventoryValidationResults> Validate(InventoryDatabaseInfo invInfo)
        {
            var res = new InventoryValidationResults();

            ProfileValidator proVal = new ProfileValidator();

            // Maps each model name to the set of model JSON paths that declare it. Because it is a
            // set, a model file shared by several profiles counts once. Only names from two or
            // more distinct paths are reported.
            var modelNames = new Dictionary<string, HashSet<string>>();
            // Keyed by model JSON path, then by profile name, with the profile paths as values. A
            // profile name therefore only needs to be unique among profiles of the same model
            // file.
            var profileNames = new Dictionary<string, Dictionary<string, HashSet<string>>>();

            foreach (var inventoryUnit in invInfo.Items)
            {
                var profile = await ProfileParser.Parse(inventoryUnit.ModelJsonPath, inventoryUnit.ProfileJsonPath, invInfo.Encryptor);
                // An unparsable item is recorded and skipped, so none of the name, block or
                // variable checks run for it.
                if (profile == null)
                {
                    res.CriticalProblems.Add($"Cannot parse profile for {inventoryUnit}");
                    continue;
                }

                if (string.IsNullOrEmpty(profile.Model.Name))
                {
                    res.CriticalProblems.Add(inventoryUnit.ModelJsonPath + " has no model name");
                    res.ModelsWithNoName.Add(profile);
                }

                if (string.IsNullOrEmpty(profile.Name))
                {
                    res.CriticalProblems.Add(inventoryUnit.ProfileJsonPath + " has no profile name");
                    res.ProfilesWithNoNames.Add(profile);
                }

                // A missing model name is still recorded here, so several nameless models are also
                // reported as a duplicate; a null name is recorded under the empty string key,
                // because only the empty string is a valid key.
                var modelName = profile.Model.Name ?? string.Empty;
                if (!modelNames.ContainsKey(modelName))
                {
                    modelNames.Add(modelName, new HashSet<string>() {inventoryUnit.ModelJsonPath });
                }
                else
                {
                    modelNames[modelName].Add(inventoryUnit.ModelJsonPath);
                }

                // A null profile name is grouped under the empty string in the same way as the
                // model name, so two nameless profiles under one model are also reported as
                // duplicates.
                var profileName = profile.Name ?? string.Empty;
                // For example, profiles p1 and p2 under model file m1, both named "Main", end up
                // as m1 -> "Main" -> {p1, p2}, and that entry is reported below.
                if(!profileNames.ContainsKey(inventoryUnit.ModelJsonPath))
                {
                    profileNames.Add(inventoryUnit.ModelJsonPath, new Dictionary<string, HashSet<string>>() { { profileName, new HashSet<string>() { inventoryUnit.ProfileJsonPath } } });
                }
                else if(!profileNames[inventoryUnit.ModelJsonPath].ContainsKey(profileName))
                {
                    profileNames[inventoryUnit.ModelJsonPath].Add(profileName, new HashSet<string>() { inventoryUnit.ProfileJsonPath });
                }
                else
                {
                    profileNames[inventoryUnit.ModelJsonPath][profileName].Add(inventoryUnit.ProfileJsonPath);
                }

                var proValRes = proVal.Validate(profile);

                foreach(var pvr in proValRes.CriticalProblems)
                {
                    res.CriticalProblems.Add($"Profile validation error {inventoryUnit}: {pvr}");
                }

                // A new set is created for each item, so block names only have to be unique within
                // one profile.
                var blocks = new HashSet<string>();

                foreach (var block in profile.AllBlocks)
                {
                    ValidateBlock(block, res, inventoryUnit, blocks);
                }
            }

            // For example, model name "A" found in m1 and m2 produces one message listing both
            // paths, joined by commas.
            foreach (var duplicatedModelName in modelNames.Where(x=>x.Value.Count>1))
            {
                res.CriticalProblems.Add("Not unique model name " + duplicatedModelName.Key + " in the files: " + string.Join(',',duplicatedModelName.Value));
            }

            // Flattens the per-model dictionaries and reports each profile name that has more than
            // one path under the same model file.
            foreach(var profileKVP in profileNames.Values.SelectMany(profileNamesValue => profileNamesValue.Where(x => x.Value.Count > 1)))
            {
                res.CriticalProblems.Add("Not unique profile name " + profileKVP.Key + " in the files: " + string.Join(',', profileKVP.Value));
            }

            return res;
        }

        /// <summary>
        /// The variable-name set is created per block, so the same variable name may appear in
        /// different blocks. A nameless block still has its variables checked.
        /// </summary>
        private void ValidateBlock(VariableBlockBase block, InventoryValidationResults res, InventoryDatabaseItem ii, HashSet<string> blocks)
        {
            var vars = new HashSet<string>();
            if (string.IsNullOrEmpty(block.Name))
            {
                res.BlocksWithNoNames.Add(block);
                res.CriticalProblems.Add("Profile " + ii.ProfileJsonPath + " has block with no name");
                foreach (var variable in block.Vars)
                {
                    ValidateBlockVars(variable, ii, res, vars, block);
                }
                // Returning here keeps nameless blocks out of the block-name set, so several
                // nameless blocks are reported only as nameless and not as duplicates.
                return;
            }

            if (!blocks.Contains(block.Name))
            {
                blocks.Add(block.Name);
            }
            else
            {
                // Each extra occurrence adds its own message: three blocks named "X" give two
                // messages. The variables of the duplicate are still checked.
                res.CriticalProblems.Add($"Not unique block name {block.Name} in {ii.ProfileJsonPath}");
            }



            foreach (var variable in block.Vars)
            {
                ValidateBlockVars(variable, ii, res, vars, block);
            }
        }

        private void ValidateBlockVars(VariableInfo variable, InventoryDatabaseItem ii, InventoryValidationResults res, HashSet<string> vars, VariableBlockBase block)
        {
            // Nameless variables are never added to the set, so they never trigger a duplicate
            // message.
            if (string.IsNullOrEmpty(variable.Name))
            {
                res.VarsWithNoNames.Add(variable);
                res.CriticalProblems.Add($"profile {ii.ProfileJsonPath} has variable without name");
                return;
            }

            if (!vars.Contains(variable.Name))
            {
                vars.Add(variable.Name);
            }
            else
            {
                // Inside a nameless block, block.Name is empty or null here, so the message shows
                // no block name.
                res.CriticalProblems.Add($"Not unique var name {variable.Name} in block {block.Name} from {ii.ProfileJsonPath}");
            }
        }
    }
}
