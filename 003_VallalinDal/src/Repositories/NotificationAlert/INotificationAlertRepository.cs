/*
 * Notification alerts: fetch the active one for a host, save one, list finished alerts and delete
 * a given batch.
 */
using Vallalin.Dal.DB.Entities;

namespace Vallalin.Dal.Repositories.NotificationAlert;

public interface INotificationAlertRepository
{
    Task<NotificationAlertEntity> GetActiveForHost(int hostId);

    Task Save(NotificationAlertEntity notificationAlertEntity);

    Task<IList<NotificationAlertEntity>> GetAllFinished();

    Task Delete(List<NotificationAlertEntity> notificationAlerts);
}
