/*
 * Reads and applies the machine's date, time, time zone and NTP settings by running shell
 * commands. The NTP choice is kept as JSON in the settings repository under NtpServerSettingsKey.
 * GetSettings combines the current UTC time, RUN_MODE, the stored NTP settings and, off Windows,
 * time zone data from TimeZoneProvider. ApplySettings compares the request with
 * GetSettings(false), checks each value placed into a command against ShellArgumentPattern, and
 * runs the commands through TryExecuteBash. It then publishes Redis notifications, writes a
 * settings log entry and raises a SettingsModification system event when changes were described.
 * On Windows ApplySettings does nothing and the time zone fields stay unset.
 */
using Vallalin.Common.ApiModels;
using Vallalin.Common.ApiModels.User;
using Vallalin.Common.Enums;
using Vallalin.Common.Exceptions;
using Vallalin.Common.Logging;
using Vallalin.Common.Logging.Loggers;
using Vallalin.Common.Ntp;
using Vallalin.Common.ProcessUtils;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Redis;
using Vallalin.Dal.Redis.Repositories;
using Vallalin.Dal.Repositories.Settings;
using Vallalin.Dal.TextTemplates.SystemEvents;
using Vallalin.SharedLogic.SystemEvent;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TimeZoneProvider = Vallalin.Common.DateAndTime.TimeZoneProvider;
using Types = Vallalin.Common.Types;

namespace Vallalin.SharedLogic.Services
{
  public class DateTimeService
  {
    private readonly SettingsRepository _settingsRepository;
    private readonly IVallalinLogger _vallalinLogger;
    private readonly RedisPubSubRepository _redisPubSubRepository;
    private readonly SystemEventMessageBuilder _systemEventMessageBuilder;
    private readonly SystemEventProcessor _systemEventProcessor;
    private readonly ILog _log = LogManager.GetLogger(typeof(DateTimeService));
    public static readonly string NtpServerSettingsKey = "ntp_server_settings";

    /// <summary>
    /// Evaluated once per process; every time zone and shell step below depends on it.
    /// </summary>
    private static readonly bool IsWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    /// <summary>
    /// The first character must be a letter, digit, underscore or '['; later ones may also be '.',
    /// '/', ':', '+', '-' or ']'. So "Europe/Berlin" passes, while any value containing a space,
    /// quote or semicolon fails.
    /// </summary>
    private static readonly Regex ShellArgumentPattern = new Regex(@"^[A-Za-z0-9_\[][A-Za-z0-9_./:+\-\[\]]*$", RegexOptions.Compiled);

    public DateTimeService(SettingsRepository settingsRepository,
      IVallalinLogger vallalinLogger,
      RedisPubSubRepository redisPubSubRepository,
      SystemEventMessageBuilder systemEventMessageBuilder,
      SystemEventProcessor systemEventProcessor)
    {
      _settingsRepository = settingsRepository;
      _vallalinLogger = vallalinLogger;
      _redisPubSubRepository = redisPubSubRepository;
      _systemEventMessageBuilder = systemEventMessageBuilder;
      _systemEventProcessor = systemEventProcessor;
    }

    public DateTime GetDateTime()
    {
      return DateTime.UtcNow;
    }

    public async Task<DateTimeSettingsModel> GetSettings(bool includeAvailableTimeZones = true)
    {
      var result = new DateTimeSettingsModel();

      result.DateTime = GetDateTime();

      // Used when the RUN_MODE environment variable is unset.
      result.RunMode = Environment.GetEnvironmentVariable("RUN_MODE") ?? "Standart";

      var settings = await _settingsRepository.Get(NtpServerSettingsKey).ConfigureAwait(false);
      if (settings != null)
      {
        // With no stored row, NtpServer keeps whatever value the model gives it by default.
        result.NtpServer = JsonConvert.DeserializeObject<NtpServerModel>(settings.Value);
      }
      if (!IsWindows)
      {
        try
        {
          if (includeAvailableTimeZones)
          {
            result.TimeZones = TimeZoneProvider.GetTimeZones();
          }

          // A TimeZoneProvider failure is logged and rethrown, so callers get no partial settings.
          result.CurrentTimeZone = TimeZoneProvider.GetCurrentTimeZone();
        }
        catch (Exception ex)
        {
          _log.Error(ex);
          throw;
        }
      }
      return result;
    }

    public string GetTimeZone()
    {
      var result = string.Empty;
      if (!IsWindows)
      {
        try
        {
          var timeZoneName = TimeZoneProvider.GetCurrentTimeZone();
          result = timeZoneName;
        }
        catch (Exception e)
        {
          _log.Error(e);
          throw;
        }
      }
      return result;
    }

    public async Task ApplySettings(DateTimeSettingsModel dateTimeSettings, UserModel user, string userIpAddress)
    {
      if (!IsWindows)
      {
        // false skips building the zone list; only the current zone and NTP settings are compared
        // below.
        var prevSettings = await GetSettings(false).ConfigureAwait(false);
        var descriptions = new List<string>();
        // set timezone
        try
        {
          // The time zone command runs only when the requested zone differs from the current one.
          if (prevSettings.CurrentTimeZone != dateTimeSettings.CurrentTimeZone)
          {
            EnsureSafeShellArgument(dateTimeSettings.CurrentTimeZone, "Не удалось установить часовой пояс");
            // Inside Docker the command goes to the host through sshcmd; otherwise it runs locally
            // with sudo.
            var bashCommand = Vallalin.Common.Types.Docker.IsInDocker ? $"sshcmd \"-R\" \"timedatectl set-timezone {dateTimeSettings.CurrentTimeZone} --no-ask-password\"" : $"sudo timedatectl set-timezone {dateTimeSettings.CurrentTimeZone} --no-ask-password";
            TryExecuteBash(bashCommand, "Не удалось установить часовой пояс");
            // Clears .NET's cached zone data so later local-time conversions in this process use
            // the new zone.
            TimeZoneInfo.ClearCachedData();
            // Other processes are told through Redis; the payload is empty and the channel alone
            // carries the meaning.
            _redisPubSubRepository.Pub(DateTimeRedisNotificationChannels.TimeZoneChanged, string.Empty);

            _log.Info($"Time zone changed: {dateTimeSettings.CurrentTimeZone}");

            descriptions.Add(_systemEventMessageBuilder.BuildDateTimeSubMessage(
              SystemEventDateTimeCode.TimezoneChange,
              new Dictionary<string, string>
              {
                { "{oldTimezone}", prevSettings.CurrentTimeZone },
                { "{newTimezone}", dateTimeSettings.CurrentTimeZone }
              }));
          }

          // network time
          if (dateTimeSettings.NtpServer.Use)
          {
            // NTP is reconfigured only when it is being switched on or its address changes; an
            // unchanged enabled setup is left alone.
            if (prevSettings.NtpServer.Use != dateTimeSettings.NtpServer.Use
              || prevSettings.NtpServer.Address != dateTimeSettings.NtpServer.Address)
            {
              // чекаем что нтп сервер говорит с нами
              await CheckNtpServer(dateTimeSettings);

              //выставляем новые настройки
              if (File.Exists("/etc/ntp.conf"))
              {
                // The daemon is stopped before the one-off ntpdate sync and restarted only after
                // ntp.conf names the new server.
                EnsureSafeShellArgument(dateTimeSettings.NtpServer.Address, "Не удалось синхронизировать время с NTP сервером");
                TryExecuteBash("sudo systemctl stop ntp --no-ask-password", "Не удалось остановить ntp синхронизацию");
                TryExecuteBash($"sudo ntpdate {dateTimeSettings.NtpServer.Address}", "Не удалось синхронизировать время с NTP сервером");
                // обрабатываем ntp.conf
                await UpdateNtpConf(dateTimeSettings);
                TryExecuteBash($"sudo systemctl start ntp --no-ask-password", "Не удалось установить NTP синхронизацию");
                var now = DateTime.Now;
                _log.Info($"NTP sync is ON with {dateTimeSettings.NtpServer.Address}. Local Time is :{now}. UTC Time is {now.ToUniversalTime() }");
              }
              else
              {
                // Reached after the server check but before any NTP command or settings save.
                throw new VallalinBadRequestException("ntp.conf файл не найден");
              }
            }
          }
          else
          {
            // стоп ntp
            var bashCommand = Vallalin.Common.Types.Docker.IsInDocker ? $"bash sshcmd \"systemctl stop ntp --no-ask-password\"" : $"sudo systemctl stop ntp --no-ask-password";
            // With NTP off this branch stops the service and sets the clock on every apply, even
            // when nothing changed.
            TryExecuteBash(bashCommand, "Не удалось остановить ntp синхронизацию");
            // выставляем локальные дату и время
            string dateTimeStr = dateTimeSettings.DateTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
            // The timestamp is quoted because it contains a space between date and time.
            bashCommand = Vallalin.Common.Types.Docker.IsInDocker ? $"bash sshcmd \"timedatectl set-time '{dateTimeStr}' --no-ask-password\"" : $"sudo timedatectl set-time '{dateTimeStr}' --no-ask-password";
            TryExecuteBash(bashCommand, "Не удалось установить время");

            _log.Info($"Date and time changed: {dateTimeStr}");

            descriptions.Add(_systemEventMessageBuilder.BuildDateTimeSubMessage(
              SystemEventDateTimeCode.DateTimeChange, null));
          }

          // The NTP settings are saved only when Use or Address changed. A change to Use is
          // described as enabling or disabling sync; an address-only change is described as a
          // server change.
          if (prevSettings.NtpServer.Use != dateTimeSettings.NtpServer.Use
            || prevSettings.NtpServer.Address != dateTimeSettings.NtpServer.Address)
          {
            var settingsAsJson = JsonConvert.SerializeObject(dateTimeSettings.NtpServer, Formatting.Indented);
            await _settingsRepository.Save(new SettingsEntity
            {
              Key = NtpServerSettingsKey,
              Value = settingsAsJson
            }).ConfigureAwait(false);

            //log
            if (prevSettings.NtpServer.Use != dateTimeSettings.NtpServer.Use)
            {
              if (prevSettings.NtpServer.Use && !dateTimeSettings.NtpServer.Use)
              {
                descriptions.Add(_systemEventMessageBuilder.BuildDateTimeSubMessage(
                  SystemEventDateTimeCode.DisableNTPSync, null));
              }
              else if (!prevSettings.NtpServer.Use && dateTimeSettings.NtpServer.Use)
              {
                descriptions.Add(_systemEventMessageBuilder.BuildDateTimeSubMessage(
                  SystemEventDateTimeCode.EnableNTPSync,
                  new Dictionary<string, string>
                  {
                    { "{ntpServerAddress}", dateTimeSettings.NtpServer.Address }
                  }));
              }
            }
            else if (prevSettings.NtpServer.Address != dateTimeSettings.NtpServer.Address)
            {
              descriptions.Add(_systemEventMessageBuilder.BuildDateTimeSubMessage(
                SystemEventDateTimeCode.TimeServerChange,
                new Dictionary<string, string>
                {
                  { "{oldNtpServerAddress}", prevSettings.NtpServer.Address },
                  { "{newNtpServerAddress}", dateTimeSettings.NtpServer.Address }
                }));
            }
          }

          // Published after every apply that reaches this point, whether or not anything changed.
          _redisPubSubRepository.Pub(DateTimeRedisNotificationChannels.DateTimeChanged, string.Empty);

          await LogDateTimeChanges(dateTimeSettings, user);
        }
        catch (Exception ex)
        {
          _log.Error(ex);
          throw;
        }

        // Runs after the try block. An exception rethrown above skips the system event, even if
        // some commands had already run.
        if (descriptions.Any())
        {
          var message = _systemEventMessageBuilder.Build(SystemEventCode.SettingsModification, descriptions, null);
          await _systemEventProcessor.Process(SystemEventCode.SettingsModification, message.Name, message.Description, SystemEventSeverity.Info, user.Id, userIpAddress)
                                     .ConfigureAwait(false);
        }
      }
    }

    /// <summary>
    /// The result is discarded; the step only has to complete, and an exception stops ApplySettings
    /// before any NTP command runs.
    /// </summary>
    private static async Task CheckNtpServer(DateTimeSettingsModel dateTimeSettings)
    {
      await Ntp.GetNetworkTimeForChecking(dateTimeSettings.NtpServer.Address, 10000).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes every line that starts with "server" or "pool" and inserts one server line right
    /// after the line "# more information.". If that line is missing or last, no server line is
    /// written; commented-out server lines start with '#' and are kept.
    /// </summary>
    private static async Task UpdateNtpConf(DateTimeSettingsModel dateTimeSettings)
    {
      var lines = await File.ReadAllLinesAsync("/etc/ntp.conf").ConfigureAwait(false);
      var newLines = new List<string>();
      string prevLine = null;
      foreach (var line in lines.Where(x => (!x.StartsWith("server") && !x.StartsWith("pool"))))
      {
        if (prevLine == "# more information.")
        {
          newLines.Add($"server {dateTimeSettings.NtpServer.Address}");
        }
        newLines.Add(line);
        prevLine = line;
      }
      await File.WriteAllLinesAsync("/etc/ntp.conf", newLines).ConfigureAwait(false);
    }

    /// <summary>
    /// Null, empty or non-matching values throw VallalinBadRequestException with the caller's text
    /// before any command is built.
    /// </summary>
    private static void EnsureSafeShellArgument(string value, string errorText)
    {
      if (string.IsNullOrEmpty(value) || !ShellArgumentPattern.IsMatch(value))
      {
        throw new VallalinBadRequestException(errorText);
      }
    }

    /// <summary>
    /// Failure is judged only by non-empty Error text from Bash.Execute. That text goes to the log
    /// and the caller gets errorText; standard output is ignored.
    /// </summary>
    private void TryExecuteBash(string command, string errorText)
    {
      var output = Bash.Execute(command);

      if (!string.IsNullOrEmpty(output.Error))
      {
        _log.Error(output.Error);

        throw new VallalinBadRequestException(errorText);
      }
    }

    /// <summary>
    /// Writes the requested settings to the settings-modification log: the time zone always, then
    /// the date and time when NTP is off or absent, otherwise the NTP use flag and address.
    /// </summary>
    private async Task LogDateTimeChanges(DateTimeSettingsModel dateTimeSettings, UserModel user)
    {
      var sb = new StringBuilder();

      sb.Append($"Изменены настройки даты и времени. Часовой пояс: {dateTimeSettings.CurrentTimeZone}. ");

      if (dateTimeSettings.NtpServer == null || !dateTimeSettings.NtpServer.Use)
      {
        sb.Append($"Дата и время: {dateTimeSettings.DateTime.ToLocalTime():yyyy-MM-dd HH:mm:ss}.");
      }
      else if (dateTimeSettings.NtpServer != null)
      {
        sb.Append(" NTP сервер: ");
        sb.Append(dateTimeSettings.NtpServer.Use
          ? "использовать. "
          : "не использовать. ");
        sb.Append($"Адрес NTP сервера: {dateTimeSettings.NtpServer.Address}.");
      }

      var logModel =
        new LogModel(LogName.SettingsModificationDateTime, user.Username, user.Id, sb.ToString());
      // The entry is attributed to the user's name and id through IVallalinLogger.
      await _vallalinLogger.LogAsync(logModel.ToLogString()).ConfigureAwait(false);
    }
  }
}
