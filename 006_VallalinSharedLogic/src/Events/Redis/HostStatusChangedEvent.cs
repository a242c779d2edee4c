/*
 * Describes a host's status transition: the host id, the status before and after (either may be
 * null) and the messages that go with it. Its public fields are set by the constructor and stay
 * writable afterwards.
 */
using System.Collections.Generic;
using Vallalin.Common.Enums;
using Vallalin.Common.Events;

namespace Vallalin.SharedLogic.Events.Redis
{
    public class HostStatusChangedEvent : IEvent
    {
        public int hostId;
        public HostStatus? prevStatus;
        public HostStatus? newStatus;
        public IEnumerable<HostStatusChangedEventMessage> messages;

        public HostStatusChangedEvent(int hostId, HostStatus? prevStatus, HostStatus? newStatus, IEnumerable<HostStatusChangedEventMessage> messages)
        {
            this.hostId = hostId;
            this.prevStatus = prevStatus;
            this.newStatus = newStatus;
            this.messages = messages;
        }
    }
}
