/*
 * Wraps powering off a host as a scheduled action: Action calls AgentService.PowerOff for the
 * captured host and returns an empty ScheduledActionResult. Nothing runs at construction time.
 * ControlAction and both validate properties stay null.
 */
using System;
using System.Threading.Tasks;
using Autofac;
using Vallalin.Common.Enums;
using Vallalin.Dal.DB.Entities;
using Vallalin.SharedLogic.Services;

namespace Vallalin.SharedLogic.Schedule.ScheduledAction
{
    internal class PowerOffScheduledAction :
        IScheduledAction
    {
        public Func<Task<ScheduledActionResult>> Action { get; }

        public Func<Task<bool>> ControlAction { get; }

        public int? ValidateIntervalMins { get; }

        public int? ValidateMaxTimeMins { get; }

        public PowerOffScheduledAction(
            HostEntity host,
            AgentService agentService)
        {
            Action = async () =>
            {

                await agentService.PowerOff(host);
                return new ScheduledActionResult();
            };
        }
    }
}
