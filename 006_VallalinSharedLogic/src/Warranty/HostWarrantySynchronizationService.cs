/*
 * Keeps host warranty records synchronized in the background. A long-running loop started in the
 * constructor performs a full synchronization after a short startup pause and then once per
 * configured delay. Host add and update events, support-token changes announced with the
 * device-count message, and backup-restore messages trigger extra synchronizations or resets. A
 * single-slot semaphore serializes all of this work, so the loop and the handlers never run
 * synchronizer or reset calls at the same time. _token caches the support token and is compared on
 * license messages to detect a change.
 */
using System;
using System.Configuration;
using System.Threading;
using System.Threading.Tasks;
using Vallalin.Common.Enums;
using Vallalin.Common.Exceptions;
using Vallalin.Common.Licensing;
using Vallalin.Dal.Redis.Repositories;
using Vallalin.Dal.Repositories;
using Vallalin.Dal.Repositories.Host;
using Vallalin.SharedLogic.Extensions;
using Vallalin.SharedLogic.Licensing;
using Vallalin.SharedLogic.Services;
using Vallalin.SharedLogic.Services.HostNotification;
using Vallalin.SharedLogic.Types;
using log4net;

namespace Vallalin.SharedLogic.Warranty;

public class HostWarrantySynchronizationService : IAsyncDisposable
{
    private readonly ILog _log = LogManager.GetLogger(typeof(HostWarrantySynchronizationService));
    private readonly IHostWarrantySynchronizer _synchronizer;
    private readonly IWarrantyConfiguration _warrantyConfiguration;
    private readonly SmtpSettingsService _smtpSettingsService;
    private readonly INotificationAlertSettingsService _notificationAlertSettingsService;
    private readonly IHostRepository _hostRepository;
    private readonly LicenseService _licenseService;
    private readonly CancellationTokenSource _cancellationTokenSource;
    private readonly Task _jobTask;
    /// <summary>
    /// Used when the WarrantySynchronizationDelay app setting is absent or not an integer.
    /// </summary>
    private readonly TimeSpan _jobDelayDefault = TimeSpan.FromHours(24);
    private readonly TimeSpan _jobDelay;
    /// <summary>
    /// Last known support token. IsSyncWarrantiesEnabled fills it lazily, and the device-count
    /// handler updates it when the token changes.
    /// </summary>
    private string? _token;
    /// <summary>
    /// Capacity of one: at most one synchronization, reset or resync runs at any time.
    /// </summary>
    private readonly SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1, 1);

    public HostWarrantySynchronizationService(IHostWarrantySynchronizer synchronizer
        , HostRedisSubscriptionService hostRedisSubscriptionService
        , IHostRepository hostRepository
        , RedisPubSubRepository redisPubSubRepository
        , LicenseService licenseService
        , IWarrantyConfiguration warrantyConfiguration
        , SmtpSettingsService smtpSettingsService
        , INotificationAlertSettingsService notificationAlertSettingsService)
    {
        // The setting is a whole number of hours, for example "12" gives a 12-hour cycle.
        if (int.TryParse(ConfigurationManager.AppSettings["WarrantySynchronizationDelay"], out var hourCount))
        {
            _jobDelay = TimeSpan.FromHours(hourCount);
        }
        else
        {
            _log.Warn($"WarrantySynchronizationDelay is not setted in configuration file. Defalaut value " +
                      $"'{_jobDelayDefault.TotalHours}' h is used.");            
            _jobDelay = _jobDelayDefault;
        }
        _synchronizer = synchronizer;
        _hostRepository = hostRepository;
        _licenseService = licenseService;
        _warrantyConfiguration = warrantyConfiguration;
        _smtpSettingsService = smtpSettingsService;
        _notificationAlertSettingsService = notificationAlertSettingsService;
        // Handlers are attached before the job starts, so host, license and restore events can
        // arrive while the first cycle is still in its startup pause.
        hostRedisSubscriptionService.HostActionExecuted += OnHostActionExecuted;
        redisPubSubRepository.Sub<uint>(LicenseRedisChannels.MaxSupportedDeviceCount,
            OnMaxSupportedDeviceCountReceived);
        redisPubSubRepository.Sub<string>(CacheInvalidationRedisChannels.BackupRestore,
            OnBackupRestore);

        _cancellationTokenSource = new CancellationTokenSource();
        _jobTask = Task.Factory.StartNew(Handle, _cancellationTokenSource.Token, TaskCreationOptions.LongRunning);
    }

    /// <summary>
    /// Cancellation is requested before awaiting _jobTask; the token source and semaphore are
    /// disposed only after that await.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _cancellationTokenSource.Cancel();
        await _jobTask;
        _cancellationTokenSource.Dispose();
        _jobTask.Dispose();
        _semaphoreSlim.Dispose();
    }

    private async Task OnHostActionExecuted(HostActionEventArgs arg)
    {
        // Events are ignored entirely while synchronization is disabled.
        if (!await IsSyncWarrantiesEnabled()) return;
        
        _log.Debug(
            $"HostWarrantySynchronizationService::OnHostActionExecuted: hostId - '{arg.HostId}', hostAction - '{arg.Action}'");

        if (arg.Action == HostAction.Removed)
        {
            return;
        }

        // The host is read before the semaphore is taken, so the serial comparison below uses data
        // from that moment.
        var host = await _hostRepository.FindOneWithWarranty(arg.HostId);
        
        _log.Debug($"HostWarrantySynchronizationService::OnHostActionExecuted: hostId - '{arg.HostId}', hostSerialNumber - '{host?.SerialNumber}', hostWarrantySerialNumber - '{host?.Warranty?.SerialNumber}'");

        try
        {
            await _semaphoreSlim.WaitAsync().ConfigureAwait(false);

            // A new host is always synchronized. An update triggers synchronization only when the
            // host's serial number no longer matches the one on its warranty. A missing warranty
            // yields a null warranty serial, so a host with a non-null serial and no warranty is
            // synchronized too.
            if (arg.Action == HostAction.Added)
            {
                await _synchronizer.SynchronizeAsync(arg.HostId);
            }
            else if ((arg.Action == HostAction.Updated
                      || arg.Action == HostAction.UpdatedForce)
                     && host != null
                     && host.SerialNumber != host.Warranty?.SerialNumber)
            {
                await _synchronizer.SynchronizeAsync(arg.HostId);
            }
        }
        finally
        {
            _semaphoreSlim.Release();
        }
    }

    private async Task Handle(object obj)
    {
        // The first run is delayed by 15 seconds after start.
        await Task.Delay(TimeSpan.FromSeconds(15));
        while (!_cancellationTokenSource.Token.IsCancellationRequested)
        {
            _log.Info("Run warranties synchronization");
            try
            {
                await _semaphoreSlim.WaitAsync().ConfigureAwait(false);
                // The token is re-read on every cycle rather than taken from _token.
                var token = await _licenseService.GetSupportTokenAsync();
                await SyncAll(token).ConfigureAwait(false);
            }
            finally
            {
                _semaphoreSlim.Release();
            }

            _log.Info("Complete warranties synchronization");

            // Waiting with the cancellation token ends the loop promptly on disposal, because the
            // cancelled delay throws instead of waiting out the full period.
            await Task.Delay(_jobDelay, _cancellationTokenSource.Token);
        }
    }

    /// <summary>
    /// Acts only when the current support token differs from the cached one. Every host's warranty
    /// is first marked stale. With a new token a forced full synchronization follows; when the
    /// token is gone, the synchronizer is reset instead. The new token is cached last, so a repeat
    /// message with the same token does nothing.
    /// </summary>
    private async void OnMaxSupportedDeviceCountReceived(uint deviceCount)
    {       
        try
        {
            await _semaphoreSlim.WaitAsync().ConfigureAwait(false);

            var token = await _licenseService.GetSupportTokenAsync();

            if (token != _token)
            {
                await ResetWarranties().ConfigureAwait(false);
                if (token != null)
                {
                    await SyncAll(token, true).ConfigureAwait(false);
                }
                else
                {
                    await _synchronizer.Reset().ConfigureAwait(false);
                }

                _token = token;
            }
        }
        finally
        {
            _semaphoreSlim.Release();
        }
    }

    private async void OnBackupRestore(string obj)
    {
        // The message is parsed as a BackupType name, ignoring case, and only Restore triggers a
        // forced resync. For example "restore" parses to BackupType.Restore, while any other name
        // or unparsable text is ignored.
        if (obj != null && Enum.TryParse(typeof(BackupType), obj, true, out var enumValue) &&
            enumValue is BackupType backupType &&
            backupType == BackupType.Restore)
        {
            await ReSyncWarranties();
        }
    }

    private async Task ReSyncWarranties()
    {
        try
        {
            await _semaphoreSlim.WaitAsync().ConfigureAwait(false);

            var token = await _licenseService.GetSupportTokenAsync();
            await SyncAll(token, true).ConfigureAwait(false);
        }
        finally
        {
            _semaphoreSlim.Release();
        }
    }

    /// <summary>
    /// Errors from the synchronizer are logged and swallowed, so one failed run does not stop the
    /// loop or an event handler.
    /// </summary>
    private async Task SyncAll(string? token = null, bool force = false)
    {
        if (!await IsSyncWarrantiesEnabled())
        {
            _log.Info("Warranties synchronization disabled");
            return;
        }

        // The cutoff lies one delay in the past, moved five minutes later. With a 24-hour delay
        // and a run at 12:00 UTC, beforeUtc is 12:05 UTC the previous day.
        var beforeUtc = DateTime.UtcNow.Subtract(_jobDelay).AddMinutes(5);

        try
        {
            await _synchronizer.SynchronizeAllAsync(beforeUtc, token, force);
        }
        catch (Exception ex)
        {
            _log.Error("Error occured on warranties synchronization", ex);
        }
    }

    /// <summary>
    /// Marks every host returned by the forced query as stale. CallHomeCalculator then reports both
    /// features off with the unavailable texts until the host is synchronized again.
    /// </summary>
    private async Task ResetWarranties()
    {
        var beforeUtc = DateTime.UtcNow.Subtract(_jobDelay).AddMinutes(5);
        var nowUtc = DateTime.UtcNow;
        var hosts =
            await _hostRepository.GetAllRequireWarrantySynchronizationAsync(beforeUtc, force: true).ConfigureAwait(false);

        foreach (var host in hosts)
        {
            // Hosts without a warranty record have nothing to invalidate.
            if (host.Warranty == null)
            {
                continue;
            }

            host.Warranty.UpToDate = false;
            host.Warranty.Warranty = CallHomeCalculator.cUnavailableWarranty;
            host.Warranty.CallHome = CallHomeCalculator.cUnavailableCallHome;
            // All hosts share one timestamp, and they are saved in a single call after the loop.
            host.Warranty.LastSynchronizeDate = nowUtc;
        }

        await _hostRepository.SaveAsync(hosts, false).ConfigureAwait(false);
    }

    /// <summary>
    /// Repeats the environment-wide checks of CheckDisabledReasons: a support token, a service
    /// address and synchronization enabled in the alert settings. Only a null _token triggers a
    /// fresh read, so an empty or cached token stays until the device-count handler replaces it.
    /// </summary>
    public async Task<bool> IsSyncWarrantiesEnabled()
    {
        _token ??= await _licenseService.GetSupportTokenAsync();

        if (string.IsNullOrWhiteSpace(_token))
        {
            return false;
        }

        if (_warrantyConfiguration.WibsAddress == null)
        {
            return false;
        }

        var notificationAlertSettings = await _notificationAlertSettingsService.GetAsync().ConfigureAwait(false);

        if (notificationAlertSettings.WarrantySynchronizationEnabled == false)
        {
            return false;
        }

        return true;
    }
}
