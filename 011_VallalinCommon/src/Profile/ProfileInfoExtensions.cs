
/*
 * Builds slash-separated global ids from the model name and the profile name. Each deeper level
 * adds one more segment, so ids from different models and profiles do not collide.
 */
namespace Vallalin.Common.Profile
{
    public static class ProfileInfoExtensions
    {
        public static string GetProfileGlobalUniqueId(this ProfileInfo profile)
        {
            return profile.Model.Name + "/" + profile.Name;
        }

        public static string GetBlockGlobalUniqueId(this ProfileInfo profile, VariableBlockBase block)
        {
            return $"{profile.Model.Name}/{profile.Name}/{block.Name}";
        }

        public static string GetVariableGlobalUniqueId(this ProfileInfo profile, VariableInfo variable)
        {
            // The block is taken from the variable itself. For model "M", profile "P", block "B"
            // and variable "V" the result is "M/P/B/V".
            return $"{profile.Model.Name}/{profile.Name}/{variable.Block.Name}/{variable.Name}";
        }

        /// <summary>
        /// Has the same shape as the variable id, but takes the block and a slot variable name as a
        /// plain string instead of a VariableInfo.
        /// </summary>
        public static string GetVariableGlobalUniqueId(this ProfileInfo profile, VariableBlockBase block, string slotVarName)
        {
            return $"{profile.Model.Name}/{profile.Name}/{block.Name}/{slotVarName}";
        }

        public static string GetBlockGlobalUniqueId(this ProfileInfo profile, string blockName)
        {
            return $"{profile.Model.Name}/{profile.Name}/{blockName}";
        }

        /// <summary>
        /// Not an extension; it builds the same "model/profile" id from plain names.
        /// </summary>
        public static string GetProfileGlobalUniqueId(string modelName, string profileName)
        {
            return modelName + "/" + profileName;
        }
    }
}
