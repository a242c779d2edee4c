/*
 * Deletes finished notification alerts whose last change is older than a configured number of
 * hours. It fetches them all through the repository, filters them in memory against one captured
 * UTC time, and hands the stale ones back to the repository for deletion.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Repositories.NotificationAlert;

namespace Vallalin.Collector.NotificationRule
{
    internal class NotificationAlertConfig
    {
        public static readonly string NotificationAlertToEmail          = ConfigurationManager.AppSettings["NotificationAlertToEmail"];
        /// <summary>
        /// Read once per process. An absent key gives 24, while a non-numeric value makes int.Parse
        /// throw on first use of the class.
        /// </summary>
        public static readonly int    NotificationAlertCleanupTimeoutInHours = ConfigurationManager.AppSettings["NotificationAlertCleanupTimeoutInHours"] != null ? int.Parse(ConfigurationManager.AppSettings["NotificationAlertCleanupTimeoutInHours"]) : 24;
    }
    
    internal class NotificationRuleCleanupService
    {
        public NotificationRuleCleanupService(INotificationAlertRepository notificationAlertRepository)
        {
            _notificationAlertRepository = notificationAlertRepository;
        }

        public async Task Run()
        {
            var notificationAlerts = await _notificationAlertRepository.GetAllFinished().ConfigureAwait(false);

            var utcNow   = DateTime.UtcNow;
            // The comparison is strictly greater than, so with the default of 24 an alert modified
            // exactly 24 hours ago is kept.
            var toDelete = notificationAlerts.Where(x => (utcNow - x.LastModifiedDate).TotalHours > NotificationAlertConfig.NotificationAlertCleanupTimeoutInHours).ToList();

            await _notificationAlertRepository.Delete(toDelete).ConfigureAwait(false);
        }

        private readonly INotificationAlertRepository _notificationAlertRepository;
    }
}
