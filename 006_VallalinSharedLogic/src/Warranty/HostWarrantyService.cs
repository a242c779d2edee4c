/*
 * Builds the warranty and Call Home view for a single host. LoadHostWarrantyAsync loads the host
 * with its warranty and gathers the profile, alert settings, SMTP settings, collector status and
 * support license data. It hands all of them to CallHomeCalculator and copies the verdict plus the
 * warranty dates into a HostWarrantyModel. RefreshWarrantyAsync first re-synchronizes the host's
 * warranty and then reuses the same load path, so the result reflects the fresh record.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Vallalin.Common.ApiModels.Host;
using Vallalin.Common.Exceptions;
using Vallalin.Dal.Repositories.Host;
using Vallalin.SharedLogic.Extensions;
using Vallalin.SharedLogic.Licensing;
using Vallalin.SharedLogic.Services;
using Vallalin.SharedLogic.Types;
using log4net;

namespace Vallalin.SharedLogic.Warranty;

internal class HostWarrantyService : IHostWarrantyService
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(HostWarrantyService));
    private readonly IHostRepository _hostRepository;
    private readonly IWarrantyConfiguration _warrantyConfiguration;
    private readonly ProfileJsonDatabaseService _profileJsonDatabaseService;
    private readonly LicenseService _licenseService;
    private readonly INotificationAlertSettingsService _notificationAlertSettingsService;
    private readonly IHostWarrantySynchronizer _hostWarrantySynchronizer;
    private readonly SmtpSettingsService _smtpSettingsService;
    private readonly HostService _hostService;


    public HostWarrantyService(IHostRepository hostRepository
        , IWarrantyConfiguration warrantyConfiguration
        , ProfileJsonDatabaseService profileJsonDatabaseService
        , LicenseService licenseService
        , INotificationAlertSettingsService notificationAlertSettingsService
        , IHostWarrantySynchronizer hostWarrantySynchronizer
        , SmtpSettingsService smtpSettingsService
        , HostService hostService)
    {
        _hostRepository = hostRepository;
        _warrantyConfiguration = warrantyConfiguration;
        _profileJsonDatabaseService = profileJsonDatabaseService;
        _licenseService = licenseService;
        _notificationAlertSettingsService = notificationAlertSettingsService;
        _hostWarrantySynchronizer = hostWarrantySynchronizer;
        _smtpSettingsService = smtpSettingsService;
        _hostService = hostService;
    }

    /// <summary>
    /// A missing host raises the not-found exception outside the try block, so the caller receives
    /// it unchanged.
    /// </summary>
    public async Task<HostWarrantyModel> LoadHostWarrantyAsync(int hostId, CancellationToken cancellationToken = default)
    {
        var host = await _hostRepository.FindOneWithWarranty(hostId);
        if (host == null) throw new VallalinNotFoundException($"Host with id {hostId} not found");

        try
        {
            // All lookups run one after another; the calculator needs every value, so each awaited
            // call must succeed before the calculation runs.
            var profile = await _profileJsonDatabaseService.TryFindProfile(host.Model.Id, host.ProfileId, true)
                .ConfigureAwait(false);
            var notificationAlertSettings = await _notificationAlertSettingsService.GetAsync(cancellationToken)
                .ConfigureAwait(false);

            var smtpSettings = await _smtpSettingsService.GetSettings(false);
            var hostPollingStatus = await _hostService.GetCollectorStatus(host).ConfigureAwait(false);
            var token = await _licenseService.GetSupportTokenAsync().ConfigureAwait(false);
            var supportLevel =
                await _licenseService.GetSupportLevelAsync().ConfigureAwait(false);
            var supportExpirationDateUtc =
                await _licenseService.GetSupportExpirationDateUtcAsync().ConfigureAwait(false);

            // The configured service address and plan-id list come from warranty configuration,
            // and everything else comes from the host and license lookups above.
            // CallHomeCalculator decides both flags and their reasons.
            var result = CallHomeCalculator.CalculateCallHomeEnabled(host.SerialNumber, host.Warranty,
                _warrantyConfiguration.WibsAddress, token,
                profile, notificationAlertSettings, smtpSettings.EnableSmtp, hostPollingStatus.Status,
                _warrantyConfiguration.CallHomeWarrantyPlanIds,
                supportLevel,
                supportExpirationDateUtc);

            // Warranty may be null for a host that was never synchronized. The null-conditional
            // reads leave the plan and dates empty, while the calculator reports that no warranty
            // information has arrived yet.
            return new HostWarrantyModel
            {
                WarrantyPlan = host.Warranty?.Plan,
                WarrantyFinishDate = host.Warranty?.FinishDate,
                WarrantyStartDate = host.Warranty?.StartDate,
                CallHomeEnabled = result.CallHomeEnabled,
                CallHomeDisabledReason = result.CallHomeDisabledReason,
                WarrantyEnabled = result.WarrantyEnabled,
                WarrantyDisabledReason = result.WarrantyDisabledReason
            };
        }
        catch (Exception e) when (e is not VallalinBadRequestException)
        {
            var msg = $"Error occured on get warranty plan for host '{hostId}'";
            Log.Warn(msg, e);
            throw new VallalinBadRequestException("Не удалось получить информацию о гарантийном плане устройства");
        }
    }

    /// <summary>
    /// Synchronizing first means the load below reads the updated warranty record. The cancellation
    /// token reaches only the load, not the synchronization.
    /// </summary>
    public async Task<HostWarrantyModel> RefreshWarrantyAsync(int hostId, CancellationToken cancellationToken)
    {
        await _hostWarrantySynchronizer.SynchronizeAsync(hostId).ConfigureAwait(false);
        var result = await LoadHostWarrantyAsync(hostId, cancellationToken).ConfigureAwait(false);
        return result;
    }
}
