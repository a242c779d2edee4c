/*
 * Shared fields of a profile's variable blocks. Each block links back to its ProfileInfo, owns its
 * Vars list, and starts with status "calculated" and an empty BlockApiInfo.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Vallalin.Common.Profile
{
    public abstract class VariableBlockBase
    {
        public int? Id;
        public string Name;
        public string Description;
        public ProfileInfo Profile;
        public JObject View;
        public JObject Json;
        public string BlockStatus = ProfileInfo.BLOCK_STATUS_CALCULATED;

        public BlockApiInfo ApiInfo = new BlockApiInfo();

        public List<VariableInfo> Vars = new List<VariableInfo>();
    }
}
