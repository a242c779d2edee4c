/*
 * Holds per-profile check results as a list of messages; HasCriticalProblems is true once any
 * message is present. InventoryValidator calls Validate once for each parsed profile and copies
 * each message into its own report.
 */
using Vallalin.Common.Profile;
using System.Collections.Generic;
using System.Linq;

namespace Vallalin.Inventory.Validation
{
    public class ProfileValidationResults
    {
        public bool HasCriticalProblems => CriticalProblems.Any();
        public List<string> CriticalProblems = new List<string>();
    }

    public class ProfileValidator
    {
        public ProfileValidationResults Validate(ProfileInfo profileInfo)
        {
            ProfileValidationResults res = new ProfileValidationResults();
            return res;
        }
    }
}
