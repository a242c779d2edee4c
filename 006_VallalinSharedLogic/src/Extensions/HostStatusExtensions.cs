/*
 * Maps a host status to an event severity and to a description template through two fixed lookup
 * tables, and converts statuses to and from their names. Both lookups throw ArgumentException for
 * a status missing from their table, so a new HostStatus value needs an entry in both tables.
 */
using System;
using System.Collections.Generic;
using Vallalin.Common.Enums;
using Vallalin.Dal.TextTemplates.HostEvents;

namespace Vallalin.SharedLogic.Extensions
{
    public static class HostStatusExtensions
    {
        /// <summary>
        /// Only these statuses have a description template (the last four are the ones the agent
        /// path's status calculation gives a host). Any other status throws in GetDescriptionTemplate.
        /// </summary>
        private static Dictionary<HostStatus, HostEventTemplate> statusDescriptions = new Dictionary<HostStatus, HostEventTemplate>()
            {
                {HostStatus.Offline,HostEventTemplate.HostStatusOffline },
                {HostStatus.Registered,HostEventTemplate.HostStatusRegistered },
                    {HostStatus.Online,HostEventTemplate.HostStatusOnline},
                                {HostStatus.Restoring,HostEventTemplate.HostStatusRestoring},
                {HostStatus.Running, HostEventTemplate.HostOkDescription},
                {HostStatus.Ok, HostEventTemplate.HostOkDescription},
                {HostStatus.Warning, HostEventTemplate.HostWarningDescription},
                {HostStatus.Critical, HostEventTemplate.HostCriticalDescription},
            };

        /// <summary>
        /// Holds the same eight statuses as statusDescriptions. Restoring counts as Critical and
        /// Offline as Warning.
        /// </summary>
        private static Dictionary<HostStatus, EventSeverity> evenSeverities = new()
        {
            {HostStatus.Offline, EventSeverity.Warning },
            {HostStatus.Registered, EventSeverity.Info },
            {HostStatus.Online, EventSeverity.Info },
            {HostStatus.Restoring, EventSeverity.Critical },
            {HostStatus.Running, EventSeverity.Info },
            {HostStatus.Ok, EventSeverity.Info },
            {HostStatus.Warning, EventSeverity.Warning },
            {HostStatus.Critical, EventSeverity.Critical }
        };

        public static EventSeverity GetEventSeverity(this HostStatus status)
        {
            if(evenSeverities.TryGetValue(status, out var severity))
            {
                return severity;
            }
            throw new ArgumentException("Unknown status");
        }
       /// <summary>
       /// Format "G" gives the member name, so HostStatus.Ok gives "Ok". A numeric value with no
       /// defined member gives its number instead.
       /// </summary>
       public static string GetString(this HostStatus status) => status.ToString("G"); 
        /// <summary>
        /// The receiver value is ignored and only statusstr is parsed, without regard to case, so
        /// "online" gives HostStatus.Online. An unrecognised name throws ArgumentException.
        /// </summary>
        public static HostStatus Parse(this HostStatus status, string statusstr) => (HostStatus)Enum.Parse(typeof(HostStatus), statusstr, ignoreCase: true);

        /// <summary>
        /// Running and Ok both map to HostOkDescription, so two statuses can share one template.
        /// </summary>
        public static HostEventTemplate GetDescriptionTemplate(this HostStatus status)
        {
            if (statusDescriptions.TryGetValue(status, out var template))
            {
                return template;
            }
            throw new ArgumentException("Unknown status");

        }
    }
}
