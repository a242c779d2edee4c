/*
 * Maps notification subscriptions between entities and API models, turning host and group entities
 * into id sets and event and channel values into their string form and back.
 */
using Vallalin.Common.ApiModels;
using Vallalin.Common.ApiModels.User;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using System.Collections.Generic;
using System.Linq;

namespace Vallalin.SharedLogic.Extensions
{
    public static class SubscriptionExtensions
    {
        /// <summary>
        /// HostIds leaves out hosts whose model type is software, so those subscriptions do not
        /// reach the model. CreatedByMe is true only when the entity's creator id equals the given
        /// user's id.
        /// </summary>
        public static SubscriptionModel ToModel(this SubscriptionEntity entity, UserModel user)
        {
            return new SubscriptionModel
            {
                Id = entity.Id,
                Name = entity.Name,
                Events = entity.GetEvents(),
                Channels = entity.GetChannels(),
                HostIds = entity.Hosts.Where(x => x.Model.HostType.Name != HostTypeNames.Software).Select(x => x.Id).ToHashSet(),
                GroupIds = entity.Groups.Select(x => x.Id).ToHashSet(),
                Editable = entity.Editable,
                CreatedByMe = entity.CreatorId == user.Id,
                UserIds = entity.UserIdsNotPersistent
            };
        }

        /// <summary>
        /// Events and Channels are stored as their "G" format strings, and the given hosts and
        /// groups are collected into hash sets. The user ids go only into the non-persistent list.
        /// </summary>
        public static SubscriptionEntity ToEntity(
            this SubscriptionModel model,
            IEnumerable<HostEntity> hosts,
            IEnumerable<GroupEntity> groups,
            List<int> userIds,
            int creatorId)
        {
            return new SubscriptionEntity
            {
                Id = model.Id,
                Name = model.Name,
                UserIdsNotPersistent = userIds,
                Events = model.Events.ToString("G"),
                Channels = model.Channels.ToString("G"),
                Hosts = hosts.ToHashSet(),
                Groups = groups.ToHashSet(),
                CreatorId = creatorId,
                Editable = model.Editable
            };
        }
    }
}
