/*
 * Stores the support notification alert settings as one JSON value in the settings repository and
 * combines them with warranty, license and SMTP state. GetAsync deserializes the stored model and
 * then switches off the alert and warranty synchronization flags, with a user-facing message, when
 * a required condition is missing. SaveAsync refuses to enable alerts without a support token and
 * a current, sufficient support level. It then writes the JSON and publishes a change notice over
 * Redis. The extension SaveAsync reads the effective settings, applies a request, saves, and
 * records a system event for each flag that changed.
 */
using Vallalin.Common.ApiModels;
using Vallalin.Common.ApiModels.User;
using Vallalin.Common.Enums;
using Vallalin.Common.Exceptions;
using Vallalin.Common.ProcessUtils;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Redis;
using Vallalin.Dal.Redis.Repositories;
using Vallalin.Dal.Repositories.Settings;
using Vallalin.Dal.TextTemplates.SystemEvents;
using Vallalin.SharedLogic.Extensions;
using Vallalin.SharedLogic.Licensing;
using Vallalin.SharedLogic.SystemEvent;
using log4net;
using Newtonsoft.Json;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Vallalin.SharedLogic.Services
{
	internal class NotificationAlertSettingsService : INotificationAlertSettingsService {
		/// <summary>
		/// Key under which the whole settings model is stored as a single JSON string.
		/// </summary>
		private const string NotificationAlertSettings = nameof(NotificationAlertSettings);
		private const string NotificationAlertDefaultEmail = "hotline1@support-desk.example";
            private static readonly ILog Log = LogManager.GetLogger(typeof(NotificationAlertSettingsService));

            private readonly SettingsRepository _settingsRepository;
		private readonly RedisPubSubRepository _redisPubSubRepository;
		private readonly LicenseService _licenseService;
		private readonly WarrantySettingsService _warrantySettingsService;
		private readonly SmtpSettingsService _smtpSettingsService;

		public NotificationAlertSettingsService(SettingsRepository settingsRepository,
			RedisPubSubRepository redisPubSubRepository,
			LicenseService licenseService,
			WarrantySettingsService warrantySettingsService,
			SmtpSettingsService smtpSettingsService) {
			_settingsRepository = settingsRepository;
			_redisPubSubRepository = redisPubSubRepository;
			_licenseService = licenseService;
			_warrantySettingsService = warrantySettingsService;
			_smtpSettingsService = smtpSettingsService;
		}

		public async Task<NotificationAlertSettingsModel> GetAsync(CancellationToken cancellationToken = default) {
			try {
				var settings = await _settingsRepository.Get(NotificationAlertSettings, cancellationToken);

				// With no stored record, these defaults are returned as they are, without any of
				// the warranty, license or SMTP checks below.
				if (settings == null)
					return new NotificationAlertSettingsModel {
						NotificationAlertEnabled = false,
						WarrantySynchronizationEnabled = true,
						NotificationAlertToEmail = NotificationAlertDefaultEmail
					};

				var result = JsonConvert.DeserializeObject<NotificationAlertSettingsModel>(settings.Value);

				var warrantySettings = await _warrantySettingsService.GetAsync().ConfigureAwait(false);

				// Each check runs only when the earlier ones passed. A missing warranty address or
				// support token turns off both flags. Disabled SMTP turns off only alerts and
				// leaves warranty synchronization as stored. When all pass, any stored message is
				// cleared.
				if (warrantySettings.WibsAddress == null) {
					result.ErrorMessage = "Ошибка интеграции со службой технической поддержки.";
					result.NotificationAlertEnabled = false;
					result.WarrantySynchronizationEnabled = false;
				} else {
					string supportToken = await _licenseService.GetSupportTokenAsync().ConfigureAwait(false);

					if (supportToken == null) {
						result.ErrorMessage = "Функция автоматической регистрации обращения недоступна." + Environment.NewLine +
								"Файл активации не поддерживает данную функцию." + Environment.NewLine +
								"Подробности уточняйте в службе технической поддержки";
						result.NotificationAlertEnabled = false;
						result.WarrantySynchronizationEnabled = false;
					} else {
						SmtpSettingsModel smtpSettings = await _smtpSettingsService.GetSettings(false).ConfigureAwait(false);

						if (!smtpSettings.EnableSmtp) {
							result.ErrorMessage = "Функция автоматической регистрации обращения недоступна." + Environment.NewLine +
									"Необходимо выполнить настройку SMTP";
							result.NotificationAlertEnabled = false;
						} else {
							result.ErrorMessage = null;
						}
					}
				}

				// Only alerts still enabled after the checks above are tested against the license.
				// A missing level, Basic, MaintenanceContract, a missing expiration date, or an
				// expiration earlier than now in UTC each turns alerts off.
				if (result.NotificationAlertEnabled) {
					SupportLevel? supportLevel = await _licenseService.GetSupportLevelAsync().ConfigureAwait(false);

					if (supportLevel == null || supportLevel == SupportLevel.Basic || supportLevel == SupportLevel.MaintenanceContract) {
						result.NotificationAlertEnabled = false;
					} else {
						DateTime? expirationDateUtc = await _licenseService.GetSupportExpirationDateUtcAsync().ConfigureAwait(false);

						if (expirationDateUtc == null || expirationDateUtc < DateTime.UtcNow) {
							result.NotificationAlertEnabled = false;
						}
					}
				}

				return result;

			} catch (Exception e) {
				// Every failure, including invalid JSON in the stored value, is logged and
				// rethrown as VallalinException with the original as inner exception.
				string msg = "Произошла ошибка при получении настроек отправки уведомлений в службу поддержки.";
				Log.Error(msg, e);
				throw new VallalinException(msg, e);
			}
		}

		/// <summary>
		/// The null and empty-email checks run outside the try, so their exceptions reach the
		/// caller unwrapped.
		/// </summary>
		public async Task SaveAsync(NotificationAlertSettingsModel notificationAlertSettings, CancellationToken cancellationToken = default) {
			if (notificationAlertSettings == null)
				throw new ArgumentNullException(nameof(notificationAlertSettings));

			if (string.IsNullOrWhiteSpace(notificationAlertSettings.NotificationAlertToEmail))
				throw new ArgumentException($"{nameof(notificationAlertSettings.NotificationAlertToEmail)} is null or empty");

			try {
				SettingsEntity settings = await _settingsRepository.Get(NotificationAlertSettings, cancellationToken) ?? new SettingsEntity { Key = NotificationAlertSettings };


				// Cleared on the caller's object so the message computed by GetAsync is not
				// written into the stored JSON.
				notificationAlertSettings.ErrorMessage = null;

				// Uses the same license conditions under which GetAsync turns alerts off.
				// Disabling alerts, or saving with them off, needs no check. SMTP and warranty
				// address are not checked on save.
				if (notificationAlertSettings.NotificationAlertEnabled) {
					string supportToken = await _licenseService.GetSupportTokenAsync().ConfigureAwait(false);

					if (supportToken == null) {
						throw new VallalinBadRequestException($"Not possible to enable notification alerts without support token");
					}

					SupportLevel? supportLevel = await _licenseService.GetSupportLevelAsync().ConfigureAwait(false);

					if (supportLevel == null || supportLevel == SupportLevel.Basic || supportLevel == SupportLevel.MaintenanceContract) {
						throw new VallalinBadRequestException($"Not possible to enable notification alerts without {SupportLevel.Regular:G} or {SupportLevel.Intensive:G} support level");
					}

					DateTime? expirationDateUtc = await _licenseService.GetSupportExpirationDateUtcAsync().ConfigureAwait(false);

					if (expirationDateUtc == null || expirationDateUtc < DateTime.UtcNow) {
						throw new VallalinBadRequestException("Not possible to enable notification alerts with expired support level");
					}
				}

				settings.Value = JsonConvert.SerializeObject(notificationAlertSettings);
				await _settingsRepository.Save(settings, cancellationToken).ConfigureAwait(false);
				// Sent only after the save succeeded, with an empty payload: subscribers learn
				// only that the settings changed.
				_redisPubSubRepository.Pub(NotificationAlertSettingsNotificationChannels.SettingsChanged, string.Empty);
			}
			catch (Exception e) when (e.GetType() != typeof(VallalinBadRequestException)) {
					string msg = "Произошла ошибка при сохранении настроек отправки уведомлений в службу поддержки.";
					Log.Error(msg, e);
					throw new VallalinException(msg, e);
			}
		}
	}

	public static class NotificationAlertSettingsServiceExtensions {
		public static async Task SaveAsync(this INotificationAlertSettingsService @this, SaveNotificationAlertSettingsRequest request, SystemEventMessageBuilder systemEventMessageBuilder, SystemEventProcessor systemEventProcessor, UserModel user, string userIpAddress, CancellationToken cancellationToken = default) {
			// The baseline is the effective state from GetAsync, not the raw stored JSON. If
			// alerts are stored as on but SMTP is disabled, GetAsync reports them off, so a
			// request with alerts on is recorded as an enable event.
			NotificationAlertSettingsModel settings = await @this.GetAsync(cancellationToken);

			Dal.TextTemplates.SystemEvents.SystemEventMessage notificationAlertMessage = null;
			SystemEventCode? notificationAlertCode = null;
			GetNotificationAlertChanges(request, systemEventMessageBuilder, settings, ref notificationAlertMessage, ref notificationAlertCode);
			// Each flag is overwritten only after its change has been computed against the old
			// value. Doing it the other way round would compare the request with itself and raise
			// no event.
			settings.NotificationAlertEnabled = request.NotificationAlertEnabled;

			Dal.TextTemplates.SystemEvents.SystemEventMessage warrantySynchronizationMessage = null;
			SystemEventCode? warrantySynchronizationCode = null;
			GetWarrantySynchronizationChanges(request, systemEventMessageBuilder, settings, ref warrantySynchronizationMessage, ref warrantySynchronizationCode);
			settings.WarrantySynchronizationEnabled = request.WarrantySynchronizationEnabled;

			// This can still throw a bad request when alerts are being enabled. In that case it
			// fails before any system event is processed.
			await @this.SaveAsync(settings, cancellationToken);


			// A code is set only when a flag actually changed, so saving unchanged values raises
			// no event. Both events can be raised in one call, the alert event first.
			if (notificationAlertCode.HasValue) {
				await systemEventProcessor.Process(notificationAlertCode.Value,
					notificationAlertMessage.Name,
					notificationAlertMessage.Description,
					SystemEventSeverity.Information,
					user.Id,
					userIpAddress).ConfigureAwait(false);
			}

			if (warrantySynchronizationCode.HasValue) {
				await systemEventProcessor.Process(warrantySynchronizationCode.Value,
					warrantySynchronizationMessage.Name,
					warrantySynchronizationMessage.Description,
					SystemEventSeverity.Information,
					user.Id,
					userIpAddress).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Off to on sets the enabled code and message, and on to off sets the disabled ones. No
		/// change leaves both ref arguments as the caller set them, which is null.
		/// </summary>
		private static void GetNotificationAlertChanges(SaveNotificationAlertSettingsRequest request, SystemEventMessageBuilder systemEventMessageBuilder, NotificationAlertSettingsModel settings, ref Dal.TextTemplates.SystemEvents.SystemEventMessage notificationAlertMessage, ref SystemEventCode? notificationAlertCode) {
			if (!settings.NotificationAlertEnabled && request.NotificationAlertEnabled) {

				notificationAlertMessage = systemEventMessageBuilder.Build(SystemEventCode.NotificationAlertEnabled);
				notificationAlertCode = SystemEventCode.NotificationAlertEnabled;

			} else if (settings.NotificationAlertEnabled && !request.NotificationAlertEnabled) {

				notificationAlertMessage = systemEventMessageBuilder.Build(SystemEventCode.NotificationAlertDisabled);
				notificationAlertCode = SystemEventCode.NotificationAlertDisabled;

			}
		}

		/// <summary>
		/// Same transition rule as for alerts, applied to the warranty synchronization flag.
		/// </summary>
		private static void GetWarrantySynchronizationChanges(SaveNotificationAlertSettingsRequest request, SystemEventMessageBuilder systemEventMessageBuilder, NotificationAlertSettingsModel settings, ref Dal.TextTemplates.SystemEvents.SystemEventMessage warrantySynchronizationMessage, ref SystemEventCode? warrantySynchronizationCode) {
			if (!settings.WarrantySynchronizationEnabled && request.WarrantySynchronizationEnabled) {

				warrantySynchronizationMessage = systemEventMessageBuilder.Build(SystemEventCode.WarrantySynchronizationEnabled);
				warrantySynchronizationCode = SystemEventCode.WarrantySynchronizationEnabled;

			} else if (settings.WarrantySynchronizationEnabled && !request.WarrantySynchronizationEnabled) {
				warrantySynchronizationMessage = systemEventMessageBuilder.Build(SystemEventCode.WarrantySynchronizationDisabled);
				warrantySynchronizationCode = SystemEventCode.WarrantySynchronizationDisabled;
			}
		}
	}
}
