/*
 * Wraps running a script on a host as a scheduled action. When invoked, Action runs the schedule's
 * script text and script type through AgentService and returns an empty result.
 */
using System;
using System.Threading.Tasks;
using Autofac;
using Vallalin.Dal.DB.Entities;
using Vallalin.SharedLogic.Services;

namespace Vallalin.SharedLogic.Schedule.ScheduledAction
{
    internal class ExecuteScriptScheduledAction :
        IScheduledAction
    {
        public Func<Task<ScheduledActionResult>> Action { get; }

        /// <summary>
        /// ControlAction and both validate properties are never assigned, so they stay null.
        /// </summary>
        public Func<Task<bool>> ControlAction { get; }

        public int? ValidateIntervalMins { get; }

        public int? ValidateMaxTimeMins { get; }

        public ExecuteScriptScheduledAction(
            HostEntity host,
            ScheduleEntity schedule,
            AgentService agentService)
        {
            Action = async () =>
            {
                await agentService.ExecuteScript(host, schedule.ScriptText, schedule.GetScriptType().Value);
                return new ScheduledActionResult();
            };
        }
    }
}
