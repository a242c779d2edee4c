/*
 * Parsed form of a device profile: raw and parsed JSON, metadata, model, checking rules, remote
 * management settings, and lists of blocks, actions, host attributes and notification rules.
 * Variables live inside object and list blocks; AllVariables and AllBlocks join the two kinds.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Vallalin.Common.Profile
{
    public class ProfileInfo
    {
        public JObject Json;
        public string JsonRaw;
        public JObject Meta;
        public int? ProfileId;
        public string Name;
        public RemoteManagementInfo RemoteManagement;
        public JObject View;
        public ModelInfo Model;
        public CheckingRules CheckingRules;
        public string BmcAccountProtocol;

        /// <summary>
        /// The lists start empty, so callers can add to them without null checks.
        /// </summary>
        public List<ObjectBlockInfo> ObjectBlocks = new List<ObjectBlockInfo>();
        public List<ListBlockInfo> ListBlocks = new List<ListBlockInfo>();
        public List<ActionInfo> Actions = new List<ActionInfo>();
        public List<HostAttributeInfo> HostAttributes = new List<HostAttributeInfo>();
        public List<NotificationRule> NotificationRules = new List<NotificationRule>();
        public Dictionary<string, VariableInfo> WellKnownVariables = new Dictionary<string, VariableInfo>();

        /// <summary>
        /// Builds a new list on each read, object-block variables first, then list-block variables;
        /// changing the result does not change the blocks.
        /// </summary>
        public List<VariableInfo> AllVariables
        {
            get
            {
                var result = new List<VariableInfo>();
                foreach (var block in ObjectBlocks) result.AddRange(block.Vars);
                foreach (var block in ListBlocks) result.AddRange(block.Vars);
                return result;
            }
        }

        /// <summary>
        /// Yields lazily from the current lists, so it reflects later changes, and changing a list
        /// while enumerating it throws.
        /// </summary>
        public IEnumerable<VariableBlockBase> AllBlocks
        {
            get
            {
                foreach (var block in ObjectBlocks) yield return block;
                foreach (var block in ListBlocks) yield return block;
            }
        }

        public override string ToString()
        {
            return Name ?? "";
        }

        /// <summary>
        /// Block status values; VariableBlockBase starts each block with BLOCK_STATUS_CALCULATED.
        /// </summary>
        public const string BLOCK_STATUS_OK = "ok";
        public const string BLOCK_STATUS_CALCULATED = "calculated";
    }
}
