/*
 * Reads and saves notification alert settings as one model, and both operations accept an optional
 * cancellation token.
 */
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Vallalin.Common.ApiModels;
using Vallalin.Dal.DB.Entities;

namespace Vallalin.SharedLogic.Services;

public interface INotificationAlertSettingsService
{
    Task<NotificationAlertSettingsModel> GetAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The whole settings model is passed in, not individual fields.
    /// </summary>
    Task SaveAsync(NotificationAlertSettingsModel notificationAlertSettings, CancellationToken cancellationToken = default);
}
