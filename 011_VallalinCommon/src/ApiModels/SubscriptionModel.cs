/*
 * Describes a subscription: name, channels, events, target host, user and group ids, and two
 * flags; host and group ids are sets, while user ids are a list that may hold duplicates.
 */
using System.Collections.Generic;
using Vallalin.Common.Enums;

namespace Vallalin.Common.ApiModels
{
    public class SubscriptionModel
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public SubscriptionChannels Channels { get; set; }

        public SubscriptionEvents Events { get; set; }

        public HashSet<int> HostIds { get; set; }

        public bool Editable { get; set; }
        public bool CreatedByMe { get; set; }
        public List<int> UserIds { get; set; }
        public HashSet<int> GroupIds { get; set; }
    }
}
