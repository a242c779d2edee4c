/*
 * Runs once at startup to copy the notification alert email from NotificationAlertConfig into the
 * stored settings. It loads the current settings, replaces only NotificationAlertToEmail and saves
 * the whole object back, so other fields keep their stored values.
 */
using Vallalin.Collector.NotificationRule;
using Vallalin.SharedLogic.Services;

namespace Vallalin.Collector.Services;

internal class FromConfigToDbSettingsWriterService
{
    private readonly INotificationAlertSettingsService _notificationAlertSettingsService;

    public FromConfigToDbSettingsWriterService(INotificationAlertSettingsService notificationAlertSettingsService)
    {
        _notificationAlertSettingsService = notificationAlertSettingsService;
    }

    public async Task Run()
    {
        var conf = await _notificationAlertSettingsService.GetAsync().ConfigureAwait(false);
        conf.NotificationAlertToEmail = NotificationAlertConfig.NotificationAlertToEmail;
        await _notificationAlertSettingsService.SaveAsync(conf).ConfigureAwait(false);
    }
}
