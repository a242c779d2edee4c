/*
 * Tells the rest of the system how many devices the installed licenses allow, and raises system
 * events when a license is about to expire and when it expires. Run attaches three SequentialTimer
 * handlers and the manager's LicenseStateChanged event, starts the periodic check, then schedules
 * both expiry timers from each stored license that validates as activated. The periodic check
 * publishes the summed device count over Redis. A state change publishes the event's count and
 * reschedules both expiry timers, and an expiry publishes zero. Dispose stops and detaches the
 * timers.
 */
using Vallalin.Common.Enums;
using Vallalin.Common.Extensions;
using Vallalin.Common.Licensing;
using Vallalin.Common.Licensing.Events;
using Vallalin.Common.Threading;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Redis.Repositories;
using Vallalin.Dal.Repositories.SystemEvent;
using Vallalin.Dal.TextTemplates.SystemEvents;
using Vallalin.SharedLogic.SystemEvent;
using log4net;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Vallalin.SharedLogic.Licensing;

public partial class LicenseEngine : IDisposable
{
    private readonly ILog _log = LogManager.GetLogger(typeof (LicenseEngine));

    private readonly LicenseManager _licenseManager;
    private readonly RedisPubSubRepository _redisPubSubRepository;
    private readonly SystemEventMessageBuilder _systemEventMessageBuilder;
    private readonly SystemEventProcessor _systemEventProcessor;
    private readonly ISystemEventRepository _systemEventRepository;
    private readonly SequentialTimer _licenseExpirationTimer;
    private readonly SequentialTimer _checkLicenseTimer;
    private readonly SequentialTimer _licenseAboutToExpirationTimer;
    
    /// <summary>
    /// Lead time for the about-to-expire warning, read once per process: a setting of 14 gives 14
    /// days, and a missing key gives 30. The value goes through int.Parse, so a non-integer setting
    /// throws when the class is first initialized.
    /// </summary>
    private static readonly TimeSpan LicenseAboutToBeExpiredSystemEventInDays = ConfigurationManager.AppSettings["LicenseAboutToBeExpiredSystemEventInDays"] != null 
       ? TimeSpan.FromDays(int.Parse(ConfigurationManager.AppSettings["LicenseAboutToBeExpiredSystemEventInDays"])) : TimeSpan.FromDays(30);

    public LicenseEngine
    (
        LicenseManager licenseManager,
        RedisPubSubRepository redisPubSubRepository,
        SystemEventMessageBuilder systemEventMessageBuilder,
        SystemEventProcessor systemEventProcessor,
        ISystemEventRepository systemEventRepository
    )
    {
        _licenseManager = licenseManager;
        _redisPubSubRepository = redisPubSubRepository;
        _systemEventMessageBuilder = systemEventMessageBuilder;
        _systemEventProcessor = systemEventProcessor;
        _systemEventRepository = systemEventRepository;
        
        _licenseExpirationTimer = new SequentialTimer();
        _checkLicenseTimer = new SequentialTimer();
        _licenseAboutToExpirationTimer = new SequentialTimer();
    }

    /// <summary>
    /// Handlers are attached before any timeout is set, so every timeout set later in this method
    /// finds its handler. Each license file has its own try block, so a file that fails to load or
    /// validate is skipped and the loop moves to the next one.
    /// </summary>
    public async Task Run()
    {
        _licenseExpirationTimer.Tick += OnLicenseExpirationTimerTick;
        _checkLicenseTimer.Tick += OnCheckLicenseTimerTick;
        _licenseAboutToExpirationTimer.Tick += OnLicenseAboutToExpirationTick;
        _licenseManager.LicenseStateChanged += OnLicenseStateChanged;
        _checkLicenseTimer.ChangeTimeout(CheckLicenseInterval.Value);

        try
        {
            foreach (var licenseFile in LicenseStorage.GetLicenseFiles())
            {
                try
                {
                    var license = await _licenseManager.LoadLicenseAsync(licenseFile).ConfigureAwait(false);
                    // A loaded license with no Id is deleted from storage. A license with an Id
                    // schedules expiry notifications only if ValidateAsActivated reports no
                    // errors.
                    if (license.Id != null)
                    {
                        var validationResult = await license.ValidateAsActivated().ConfigureAwait(false);
                        var licenseErrors = validationResult.Errors.ToList();
                        if (!licenseErrors.Any())
                        {
                            ConfigureNotificationAboutLicenseExpiration(license.ExpirationDateUtc);
                            ConfigureNotificationAboutLicenseAboutToExpiration(license.ExpirationDateUtc);
                        }
                    }
                    else
                    {
                        await _licenseManager.DeleteLicense(licenseFile).ConfigureAwait(false);
                    }
                }
                catch (Exception)
                {
                }
            }
        }
        catch (Exception)
        {
        }
    }

    public void Dispose()
    {
        DisposeTimer(_licenseExpirationTimer, OnLicenseExpirationTimerTick);
        DisposeTimer(_checkLicenseTimer, OnCheckLicenseTimerTick);
        DisposeTimer(_licenseAboutToExpirationTimer, OnLicenseAboutToExpirationTick);
    }

    /// <summary>
    /// Recounts the allowed devices by adding the DeviceCount feature of every license that
    /// validates as activated. For example, valid licenses with 10 and 5 publish 15, while a
    /// failing license only logs its errors and adds nothing. Any exception, including an
    /// unparsable count, publishes 0 instead.
    /// </summary>
    private async Task OnCheckLicenseTimerTick(SequentialTimer arg)
    {
        try
        {
            uint deviceCount = 0;

            var licenses = await _licenseManager.SafelyLoadLicensesAsync().ConfigureAwait(false);
            foreach (var license in licenses)
            {
                var validationResult = await license.ValidateAsActivated().ConfigureAwait(false);
                var licenseErrors = validationResult.Errors.ToList();
                if (!licenseErrors.Any())
                {
                    deviceCount += uint.Parse(license.Features[LicenseFeatures.DeviceCount], CultureInfo.InvariantCulture);
                }
                else
                {
                    _log.Warn($"License check failed.{Environment.NewLine}License errors:{Environment.NewLine}{string.Join(Environment.NewLine, licenseErrors)}");
                }
            }

            SendNotificationAboutDeviceCount(deviceCount);
        }
        catch (Exception e)
        {
            _log.Error($"Failed to check license{Environment.NewLine}{e}");
            SendNotificationAboutDeviceCount(0);
        }
    }

    /// <summary>
    /// The event carries its own device count and expiration, so the count is republished and both
    /// expiry timers are rescheduled without reloading any license.
    /// </summary>
    private void OnLicenseStateChanged(object sender, LicenseStateChangedEventArgs e)
    {
        SendNotificationAboutDeviceCount(e.DeviceCount);
        ConfigureNotificationAboutLicenseExpiration(e.ExpirationDateUtc);
        ConfigureNotificationAboutLicenseAboutToExpiration(e.ExpirationDateUtc);
    }

    /// <summary>
    /// Sets the timer to fire at the exact moment of expiry. A null or already past date leaves the
    /// timer as it was.
    /// </summary>
    private void ConfigureNotificationAboutLicenseExpiration(DateTime? expirationDateTimeUtc)
    {
        var now = DateTime.UtcNow;

        if (expirationDateTimeUtc.HasValue && expirationDateTimeUtc.Value > now)
        {
            var delay = expirationDateTimeUtc.Value - now;
            _licenseExpirationTimer.ChangeTimeout(delay);
        }
    }

    private void ConfigureNotificationAboutLicenseAboutToExpiration(DateTime? expirationDateTimeUtc)
    {
        var now = DateTime.UtcNow;

        if (expirationDateTimeUtc.HasValue && expirationDateTimeUtc.Value > now)
        {
            // The warning fires the configured lead time before expiry. With the default of 30
            // days, an expiry 45 days away gives a 15-day delay. An expiry 10 days away is already
            // inside the window and gives a zero delay, so the warning goes out at once.
            var sendSystemEventDelay = expirationDateTimeUtc.Value > now + LicenseAboutToBeExpiredSystemEventInDays
                                           ? expirationDateTimeUtc.Value - LicenseAboutToBeExpiredSystemEventInDays - now
                                           : TimeSpan.FromMilliseconds(0);
            
            _licenseAboutToExpirationTimer.ChangeTimeout(sendSystemEventDelay);
        }
    }

    /// <summary>
    /// On expiry, subscribers are told the limit is 0 devices and a critical LicenseExpired event
    /// is raised. The infinite timeout then keeps the timer idle until it is rescheduled.
    /// </summary>
    private async Task OnLicenseExpirationTimerTick(SequentialTimer arg)
    {
        SendNotificationAboutDeviceCount(0);

        var message = _systemEventMessageBuilder.Build(SystemEventCode.LicenseExpired);
        await _systemEventProcessor.Process(SystemEventCode.LicenseExpired, message.Name, message.Description, SystemEventSeverity.Critical).ConfigureAwait(false);

        arg.ChangeTimeout(System.Threading.Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Raises LicenseExpiredSoon at most once per activation. It proceeds only if neither event
    /// code has been recorded yet, or if the newest of the two is an activation.
    /// </summary>
    private async Task OnLicenseAboutToExpirationTick(SequentialTimer arg)
    {
        var latestLicenseEvent = await _systemEventRepository.GetLatest(new HashSet<SystemEventCode>
        {
            SystemEventCode.LicenseExpiredSoon,
            SystemEventCode.LicenseActivated
        }).ConfigureAwait(false);

        if (latestLicenseEvent == null || latestLicenseEvent.GetCode() == SystemEventCode.LicenseActivated)
        {
            DateTime? expirationDateTimeUtc = null;

            try
            {
                var licenses = await _licenseManager.SafelyLoadLicensesAsync().ConfigureAwait(false);
                // Keeps the expiration date of the last license in enumeration order that has one
                // and validates as activated.
                foreach (var license in licenses.Where(x => x.ExpirationDateUtc.HasValue))
                {
                    var validationResult = await license.ValidateAsActivated().ConfigureAwait(false);
                    var licenseErrors = validationResult.Errors.ToList();
                    if (!licenseErrors.Any())
                    {
                        expirationDateTimeUtc = license.ExpirationDateUtc;
                    }
                }
            }
            catch (Exception e)
            {
                // A failure is logged, and the warning is still sent if a valid expiration date
                // was found before the failure.
                _log.Error(e);
            }

            if (expirationDateTimeUtc.HasValue)
            {
                // {n} is the whole number of days left, truncated, so 29.7 days remaining gives
                // 29.
                var message = _systemEventMessageBuilder.Build(SystemEventCode.LicenseExpiredSoon, nameParameters: null, new Dictionary<string, string>
                {
                    {"{n}", Math.Truncate((expirationDateTimeUtc.Value - DateTime.UtcNow).TotalDays).ToString(CultureInfo.InvariantCulture)},
                });
                await _systemEventProcessor.Process(SystemEventCode.LicenseExpiredSoon, message.Name, message.Description, SystemEventSeverity.Warning).ConfigureAwait(false);
            }
        }
        
        arg.ChangeTimeout(System.Threading.Timeout.InfiniteTimeSpan);
    }

    private void SendNotificationAboutDeviceCount(uint deviceCount)
    {
        _redisPubSubRepository.Pub(LicenseRedisChannels.MaxSupportedDeviceCount, deviceCount);
    }

    /// <summary>
    /// A pending timeout is cancelled before the handler is detached and the timer disposed.
    /// </summary>
    private void DisposeTimer(SequentialTimer timer, Func<SequentialTimer, Task> handler)
    {
        if (timer != null)
        {
            timer.ChangeTimeout(System.Threading.Timeout.InfiniteTimeSpan); // stops timer
            timer.Tick -= handler;
            timer.Dispose();
        }
    }
}
