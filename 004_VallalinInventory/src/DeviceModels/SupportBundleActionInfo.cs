/*
 * Picks out download actions flagged partOfSupportBundle and pairs each one with the
 * supportBundleFileName from its JSON.
 */
using Vallalin.Common.Profile;
using Vallalin.Inventory.Parsing;
using Newtonsoft.Json.Linq;

namespace Vallalin.Inventory.DeviceModels
{
    public class SupportBundleActionInfo
    {
        public ActionInfo Action;

        public string SupportBundleFileName;

        public static bool IsSupportBundleAction(ActionInfo actionInfo)
        {
            // Requires the flag to be present and true and the type to be DOWNLOAD or
            // DOWNLOAD_FILE, matched case-sensitively; otherwise returns false.
            if (actionInfo.Json.ContainsKey("partOfSupportBundle"))
            {
                return 
                    actionInfo.Json["partOfSupportBundle"].Value<bool>() &&
                    (actionInfo.Type == "DOWNLOAD" ||
                    actionInfo.Type == "DOWNLOAD_FILE");
            }

            return false;
        }
        
        public static SupportBundleActionInfo Parse(ActionInfo actionInfo)
        {
            return new SupportBundleActionInfo
            {
                Action = actionInfo,
                SupportBundleFileName = actionInfo.Json["supportBundleFileName"].Value<string>()
            };
        }
    }
}
