/*
 * Describes a profile action that belongs to scheduled tasks. It can be paired with a control
 * action that checks the outcome, along with a polling interval and a time limit. IsActionType
 * filters actions by the partOfScheduledTasks flag and the type, and Parse reads the nested
 * control action through ProfileParser.
 */
using System;
using Vallalin.Common.Profile;
using Vallalin.Inventory.Parsing;
using Newtonsoft.Json.Linq;

namespace Vallalin.Inventory.DeviceModels
{
    public class ScheduledTaskActionInfo
    {
        public ActionInfo Action;
        public ActionInfo ControlAction;
        /// <summary>
        /// Read from the control action's own JSON, not the main action's. Each stays null when its
        /// key, or the whole actionControlSource, is absent.
        /// </summary>
        public int? ValidateIntervalMins;
        public int? ValidateMaxTimeMins;
        public int? ValidateMaxTimeSecs;
        public int? ValidateIntervalSecs;

        public static bool IsActionType(ActionInfo actionInfo, string actionType)
        {
            return CheckActionType(actionInfo, actionType);
        }

        public static ScheduledTaskActionInfo Parse(ActionInfo actionInfo)
        {
            var t = new ScheduledTaskActionInfo {Action = actionInfo};
            if (actionInfo.Json.ContainsKey("actionControlSource"))
            {
                var actionControlSource = actionInfo.Json["actionControlSource"].Value<Newtonsoft.Json.Linq.JObject>();
                t.ControlAction = ProfileParser.ParseAction( actionControlSource, actionInfo.Profile);
                t.ValidateIntervalMins = t.ControlAction.Json["validateIntervalMins"]?.Value<int>();
                t.ValidateMaxTimeMins = t.ControlAction.Json["validateMaxTimeMins"]?.Value<int>();
                t.ValidateIntervalSecs = t.ControlAction.Json["validateIntervalSecs"]?.Value<int>();
                t.ValidateMaxTimeSecs = t.ControlAction.Json["validateMaxTimeSecs"]?.Value<int>();
            }
            return t;
        }
        
        private static bool CheckActionType(ActionInfo actionInfo, string actionType)
        {
            // True only when the flag is present and true and the type matches exactly, case
            // included; an action without the flag never counts.
            if (actionInfo.Json.ContainsKey("partOfScheduledTasks"))
            {
                return
                    actionInfo.Json["partOfScheduledTasks"].Value<bool>() &&
                    actionInfo.Type == actionType;
            }

            return false;
        }
    }
}
