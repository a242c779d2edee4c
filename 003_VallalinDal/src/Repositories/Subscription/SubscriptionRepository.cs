/*
 * Manages subscriptions and their user links: the entity is mapped through NHibernate, but the
 * link rows in users_subscriptions are read and written with raw SQL. On the way out, reads fill
 * the in-memory UserIdsNotPersistent list, where GetAll, the host and group queries, Delete and
 * root-user calls get every linked user id from LoadUserIds, while other callers only see their
 * own id added. On the way in, creates and batch saves first commit the subscription rows and then
 * insert link rows in a second transaction. Update compares the stored links against the requested
 * list and applies only the difference.
 */
using System.Text;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using NHibernate;
using NHibernate.Linq;
using Vallalin.Common.Types;

// ReSharper disable MethodHasAsyncOverload
#pragma warning disable CS1591
#pragma warning disable CS0168

namespace Vallalin.Dal.Repositories.Subscription
{
    public class SubscriptionRepository
    {
        private readonly DbContext _context;

        public SubscriptionRepository(DbContext context) => _context = context;

        /// <summary>
        /// Loads user ids with one extra query per subscription, so the number of queries grows
        /// with the number of subscriptions.
        /// </summary>
        public async Task<IList<SubscriptionEntity>> GetAll()
        {
            using (var session = _context.OpenSession())
            {
                var result = await session.Query<SubscriptionEntity>().ToListAsync()
                    .ConfigureAwait(false);
                foreach (var r in result)
                {
                    await LoadUserIds(session, r)
                        .ConfigureAwait(false);
                }

                return result;
            }
        }

        public async Task<IList<SubscriptionEntity>> GetAllByUserId(int userId)
        {
            using (var session = _context.OpenSession())
            using (session.BeginTransaction())
            {
                // AddEntity maps the raw rows onto SubscriptionEntity; the subquery keeps only
                // subscriptions linked to the user in users_subscriptions. The transaction is
                // never committed and ends when disposed.
                var result = await session
                    .CreateSQLQuery(
                        $"select * from subscriptions where id in (select subscription_id from users_subscriptions where user_id={userId})")
                    .AddEntity(typeof(SubscriptionEntity))
                    .ListAsync<SubscriptionEntity>()
                    .ConfigureAwait(false);

                // The root user gets the full list of linked user ids; any other user sees only
                // its own id, which the subquery already showed is linked.
                if (userId == RootUser.Id)
                {
                    foreach (var r in result)
                    {
                        await LoadUserIds(session, r)
                            .ConfigureAwait(false);
                    }
                }
                else
                {
                    foreach (var r in result)
                    {
                        r.UserIdsNotPersistent.Add(userId);
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Get subscriptions shared with any of the given hosts
        /// </summary>
        public async Task<IList<SubscriptionEntity>> GetAllByHosts(ISet<int> hostsIds)
        {
            using (var session = _context.OpenSession())
            using (session.BeginTransaction())
            {
                // All subscriptions are loaded and filtered in memory. A subscription is kept if
                // any of its hosts has an id in the set, so with set {3, 9} a subscription with
                // hosts 1 and 9 is kept, and an empty set yields an empty result.
                var subscriptions = await session.Query<SubscriptionEntity>().ToListAsync()
                    .ConfigureAwait(false);
                var result = subscriptions.Where(subscription =>
                    subscription.Hosts.Any(host => hostsIds.Any(x => host.Id == x))).ToList();
                foreach (var r in result)
                {
                    await LoadUserIds(session, r)
                        .ConfigureAwait(false);
                }

                return result;
            }
        }

        /// <summary>
        /// Get subscriptions shared with any of the given groups
        /// </summary>
        public async Task<IList<SubscriptionEntity>> GetAllByGroups(ISet<int> groupsIds)
        {
            using (var session = _context.OpenSession())
            using (session.BeginTransaction())
            {
                var subscriptions = await session.Query<SubscriptionEntity>().ToListAsync()
                    .ConfigureAwait(false);
                // Same in-memory filter as GetAllByHosts, applied to the groups collection
                // instead.
                var result = subscriptions.Where(subscription =>
                    subscription.Groups.Any(group => groupsIds.Any(x => group.Id == x))).ToList();
                foreach (var r in result)
                {
                    await LoadUserIds(session, r)
                        .ConfigureAwait(false);
                }

                return result;
            }
        }

        public async Task<SubscriptionEntity> Get(int subscriptionId, int userId)
        {
            using (var session = _context.OpenSession())
            using (session.BeginTransaction())
            {
                // A missing id returns null with no user ids loaded.
                var result = await session.Query<SubscriptionEntity>()
                    .FirstOrDefaultAsync(x => x.Id == subscriptionId)
                    .ConfigureAwait(false);

                if (result != null)
                {
                    // As in GetAllByUserId, only the root user gets the full list; others get only
                    // their own id added, with no query of users_subscriptions.
                    if (userId == RootUser.Id)
                    {
                        await LoadUserIds(session, result)
                            .ConfigureAwait(false);
                    }
                    else
                    {
                        result.UserIdsNotPersistent.Add(userId);
                    }
                }

                return result;
            }
        }

        public async Task<SubscriptionEntity> Create(SubscriptionEntity subscription)
        {
            SubscriptionEntity result;
            using (var session = _context.OpenSession())
            {
                using (var transaction = session.BeginTransaction())
                {
                    // Merge returns the instance the session tracks, and that instance, not the
                    // argument, is updated and returned.
                    result = (SubscriptionEntity)await session.MergeAsync(subscription)
                        .ConfigureAwait(false);
                    await session.UpdateAsync(result)
                        .ConfigureAwait(false);
                    await transaction.CommitAsync()
                        .ConfigureAwait(false);
                }

                // Link rows are inserted in a second transaction after the subscription row is
                // committed, using the id of the merged result.
                using (var transaction = session.BeginTransaction())
                {
                    await LinkUsersAndSubscriptionsAsync(result, session, subscription.UserIdsNotPersistent)
                        .ConfigureAwait(false);
                    await transaction.CommitAsync()
                        .ConfigureAwait(false);
                }
            }

            // The caller's user list is set on the result so that it reports the links just
            // written.
            result.UserIdsNotPersistent = subscription.UserIdsNotPersistent;
            return result;
        }

        public async Task<SubscriptionEntity> Update(SubscriptionEntity subscription, bool updateUsers)
        {
            SubscriptionEntity result;
            using (var session = _context.OpenSession())
            {
                using (var transaction = session.BeginTransaction())
                {
                    result = (SubscriptionEntity)await session.MergeAsync(subscription)
                        .ConfigureAwait(false);
                    await session.UpdateAsync(result)
                        .ConfigureAwait(false);

                    // With updateUsers false only the entity changes and the existing links stay
                    // as they are.
                    if (updateUsers)
                    {
                        var userIds = await session
                            .CreateSQLQuery(
                                $"select user_id from users_subscriptions where subscription_id={subscription.Id}")
                            .ListAsync<int>()
                            .ConfigureAwait(false);
                        // The two lists are compared both ways: stored [1, 2, 3] against requested
                        // [2, 4] deletes users 1 and 3 and adds user 4, leaving user 2 untouched.
                        var userIdsToBeDeleted = userIds
                            .Where(userId => subscription.UserIdsNotPersistent.All(x => x != userId)).ToList();
                        var userIdsToBeAdded = subscription.UserIdsNotPersistent.Where(userId => userIds.All(x => x != userId)).ToList();

                        // Skipped when nothing is to be removed, so no statement with an empty IN
                        // list is built.
                        if (userIdsToBeDeleted.Any())
                        {
                            var query = session.CreateSQLQuery(
                                $"delete from users_subscriptions where subscription_id={subscription.Id} and user_id IN ({string.Join(",", userIdsToBeDeleted.Select(x => x.ToString()))})");
                            await query.ExecuteUpdateAsync()
                                .ConfigureAwait(false);
                        }

                        // An empty add list runs no query, because the helper returns without
                        // building one.
                        await LinkUsersAndSubscriptionsAsync(result, session, userIdsToBeAdded)
                            .ConfigureAwait(false);
                    }

                    // The entity update, link deletes and link inserts all commit together here.
                    await transaction.CommitAsync()
                        .ConfigureAwait(false);
                }
            }

            result.UserIdsNotPersistent = subscription.UserIdsNotPersistent;
            return result;
        }

        public async Task<SubscriptionEntity> Delete(int subscriptionId)
        {
            using (var session = _context.OpenSession())
            using (var transaction = session.BeginTransaction())
            {
                var subscription = await session.Query<SubscriptionEntity>()
                    .FirstOrDefaultAsync(x => x.Id == subscriptionId).ConfigureAwait(false);

                if (subscription != null)
                {
                    // User ids are loaded before the delete so the returned, now removed,
                    // subscription still reports who was linked.
                    await LoadUserIds(session, subscription)
                        .ConfigureAwait(false);

                    await session.DeleteAsync(subscription)
                        .ConfigureAwait(false);
                    // Commits only when the row was found; otherwise the transaction is disposed
                    // without changes and null is returned.
                    await transaction.CommitAsync()
                        .ConfigureAwait(false);
                }

                return subscription;
            }
        }

        /// <summary>
        /// Deletes every subscription in one transaction and returns the deleted entities, whose
        /// user id lists are not loaded.
        /// </summary>
        public async Task<IList<SubscriptionEntity>> DeleteAll()
        {
            using (var session = _context.OpenSession())
            using (var transaction = session.BeginTransaction())
            {
                var subscriptions = await session.Query<SubscriptionEntity>().ToListAsync()
                    .ConfigureAwait(false);
                foreach (var subscription in subscriptions)
                {
                    await session.DeleteAsync(subscription).ConfigureAwait(false);
                }

                await transaction.CommitAsync()
                    .ConfigureAwait(false);
                return subscriptions;
            }
        }

        /// <summary>
        /// Synchronous twin of SaveAsync: rows are saved or updated and committed first, then each
        /// subscription's user links are inserted in a second transaction.
        /// </summary>
        public void Save(List<SubscriptionEntity> subscriptions)
        {
            using (var session = _context.OpenSession())
            {
                using (var transaction = session.BeginTransaction())
                {
                    foreach (var subscription in subscriptions)
                    {
                        session.SaveOrUpdate(subscription);
                    }

                    transaction.Commit();
                }

                using (var transaction = session.BeginTransaction())
                {
                    foreach (var subscription in subscriptions)
                    {
                        LinkUsersAndSubscriptions(subscription, session, subscription.UserIdsNotPersistent);
                    }

                    transaction.Commit();
                }
            }
        }


        /// <summary>
        /// Inserts link rows for every user in each subscription's list without reading the
        /// existing links first; the same list instance passed in is returned.
        /// </summary>
        public async Task<IList<SubscriptionEntity>> SaveAsync(IList<SubscriptionEntity> subscriptions)
        {
            using (var session = _context.OpenSession())
            {
                using (var transaction = session.BeginTransaction())
                {
                    foreach (var subscription in subscriptions)
                    {
                        await session.SaveOrUpdateAsync(subscription).ConfigureAwait(false);
                    }

                    await transaction.CommitAsync()
                        .ConfigureAwait(false);
                }

                using (var transaction = session.BeginTransaction())
                {
                    foreach (var subscription in subscriptions)
                    {
                        await LinkUsersAndSubscriptionsAsync(subscription, session, subscription.UserIdsNotPersistent)
                            .ConfigureAwait(false);
                    }

                    await transaction.CommitAsync()
                        .ConfigureAwait(false);
                }
            }

            return subscriptions;
        }

        /// <summary>
        /// Builds one multi-row insert: user ids [5, 7] for subscription 12 give values (5, 12),
        /// (7, 12). An empty list runs no query, and duplicate ids are not removed, so each one
        /// adds its own row.
        /// </summary>
        private static async Task LinkUsersAndSubscriptionsAsync(SubscriptionEntity subscription, ISession session, IList<int> userIds)
        {
            if (userIds.Any())
            {
                var queryBuilder = new StringBuilder();
                queryBuilder.Append("insert into users_subscriptions (user_id, subscription_id) values");
                for (int i = 0; i < userIds.Count; i++)
                {
                    if (i > 0)
                    {
                        queryBuilder.Append(",");
                    }

                    queryBuilder.Append(
                        $" ({userIds[i]}, {subscription.Id})");
                }

                var query = session.CreateSQLQuery(queryBuilder.ToString());
                await query.ExecuteUpdateAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Builds the same statement as LinkUsersAndSubscriptionsAsync but runs it synchronously,
        /// for Save.
        /// </summary>
        private static void LinkUsersAndSubscriptions(SubscriptionEntity subscription, ISession session, IList<int> userIds)
        {
            if (!userIds.Any())
            {
                return;
            }

            var queryBuilder = new StringBuilder();
            queryBuilder.Append("insert into users_subscriptions (user_id, subscription_id) values");
            for (int i = 0; i < userIds.Count; i++)
            {
                if (i > 0)
                {
                    queryBuilder.Append(",");
                }

                queryBuilder.Append(
                    $" ({userIds[i]}, {subscription.Id})");
            }

            var query = session.CreateSQLQuery(queryBuilder.ToString());
            query.ExecuteUpdate();
        }

        /// <summary>
        /// Appends the linked user ids to the entity's list rather than replacing it, so calling it
        /// twice on one entity repeats the ids.
        /// </summary>
        private static async Task LoadUserIds(ISession session, SubscriptionEntity r)
        {
            var userIds = await session
                .CreateSQLQuery($"select user_id from users_subscriptions where subscription_id={r.Id}")
                .ListAsync<int>()
                .ConfigureAwait(false);
            r.UserIdsNotPersistent.AddRange(userIds);
        }
    }
}
