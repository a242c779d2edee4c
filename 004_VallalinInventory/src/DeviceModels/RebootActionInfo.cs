/*
 * Recognizes profile actions whose type is exactly "reboot", compared case-sensitively, and offers
 * a static parse step that wraps the given action.
 */
using Vallalin.Common.Profile;
using Vallalin.Inventory.Parsing;

namespace Vallalin.Inventory.DeviceModels
{
    public class RebootActionInfo
    {
        public ActionInfo Action;

        public static bool IsRebootAction(ActionInfo actionInfo)
        {
            return actionInfo.Type == "reboot";
        }
        
        public static SupportBundleActionInfo Parse(ActionInfo actionInfo)
        {
            return new SupportBundleActionInfo {Action = actionInfo};
        }
    }
}
