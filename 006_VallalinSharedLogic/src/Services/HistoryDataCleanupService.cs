/*
 * Deletes old history data in three ways. A background loop derives its cutoff from the raw-data
 * duration on each pass, and a Redis subscription cleans up at once when the lifetime setting
 * changes. Run calls the repository's parameterless Cleanup. The constructor subscribes and starts
 * the loop, so both are active as soon as an instance exists, and Dispose cancels the token the
 * loop checks before each pass.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Vallalin.Dal.Redis;
using Vallalin.Dal.Redis.Repositories;
using Vallalin.Dal.Repositories.DataHistory;
using log4net;

namespace Vallalin.SharedLogic.Services;

public class HistoryDataCleanupService
{
    private readonly DataHistoryRepository _repository;
    private readonly CancellationTokenSource _cancellationTokenSource;
    private readonly HostEventDurationService _hostEventDurationService;

    private readonly ILog _log = LogManager.GetLogger(typeof(HistoryDataCleanupService));

    public HistoryDataCleanupService(
            DataHistoryRepository repository,
            RedisPubSubRepository redisPubSubRepository,
            HostEventDurationService hostEventDurationService)
    {
        _repository = repository;
        // Each message on this channel carries the new lifetime in hours, which is passed to the
        // handler.
        redisPubSubRepository.Sub<int>(
            DataLifetimeRedisNotificationChannels.HostHistDataLifetimeChanged,
            OnHistDataLifetimeChanged);
        _hostEventDurationService = hostEventDurationService;
        _cancellationTokenSource = new CancellationTokenSource();
        Task.Factory.StartNew(CleanUpRoutine, _cancellationTokenSource.Token, TaskCreationOptions.LongRunning);
    }

    public Task Run()
    {
        return _repository.Cleanup();
    }

    private async void OnHistDataLifetimeChanged(int hours)
    {
        var utcNow = DateTime.UtcNow;
        // The cutoff is now minus the given hours; 48 received at noon UTC removes data older than
        // noon two days earlier.
        var outdateTimeStamp = utcNow.Subtract(TimeSpan.FromHours(hours));
        try
        {
            await _repository.Cleanup(outdateTimeStamp).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // Exceptions are caught and logged here, because nothing awaits this void handler to
            // observe them.
            _log.Error($"Unhandled exception in  {nameof(HistoryDataCleanupService)}.{nameof(OnHistDataLifetimeChanged)}{Environment.NewLine}:{e}");
        }
    }

    public async Task CleanUpRoutine(object o)
    {
        // The first pass waits ten seconds after construction.
        await Task.Delay(10 * 1000).ConfigureAwait(false);
        while (!_cancellationTokenSource.Token.IsCancellationRequested)
        {
            try
            {
                // The duration is read again on every pass, so a changed setting applies from the
                // next pass.
                int rawDataDuration = await _hostEventDurationService.GetDurationRawData();

                var outdateTimeStamp = DateTime.UtcNow.Subtract(TimeSpan.FromHours(rawDataDuration));

                await _repository.Cleanup(outdateTimeStamp).ConfigureAwait(false);
                _log.Debug($"Successfully cleanup data: deleted for {outdateTimeStamp}");
            }
            catch (Exception e)
            {
                _log.Error($"Unhandled exception in  {nameof(HistoryDataCleanupService)}.{nameof(CleanUpRoutine)}{Environment.NewLine}:{e}");
            }

            // The hour is counted from the end of each pass, and the delay does not take the
            // token, so cancellation is seen only at the next loop check.
            int delayInMs = 60 * 60 * 1000;
            await Task.Delay(delayInMs).ConfigureAwait(false);
        }
    }

    public void Dispose()
    {
        _cancellationTokenSource.Cancel();
        _cancellationTokenSource.Dispose();
    }
}
