/*
 * Runs a background loop that waits 10 seconds after start-up, then calls
 * HostService.RemoveDeleted every 30 seconds and logs the IDs of the hosts it removed. Dispose
 * cancels the token that the loop checks. The delays are not given the token, so the loop stops
 * only at its next check.
 */
using Vallalin.Dal.DB.Entities;
using log4net;

namespace Vallalin.SharedLogic.Services;

public class HostCleanupService : IDisposable
{
    private readonly ILog _log = LogManager.GetLogger(typeof(HostCleanupService));
    private readonly HostService _hostService;
    private readonly CancellationTokenSource _cancellationTokenSource;

    public HostCleanupService(HostService hostService)
    {
        _hostService = hostService;
        _cancellationTokenSource = new CancellationTokenSource();
        // The loop starts as soon as the service is constructed, as a long-running task tied to
        // the service's own cancellation token.
        Task.Factory.StartNew(CleanUpRoutine, _cancellationTokenSource.Token, TaskCreationOptions.LongRunning);
    }

    public async Task CleanUpRoutine(object? o)
    {
        await Task.Delay(10000).ConfigureAwait(false); // startup
        while (!_cancellationTokenSource.Token.IsCancellationRequested)
        {
            try
            {
                var deleted = await _hostService.RemoveDeleted();
                if (deleted.Count > 0)
                {
                    string ids = string.Join(',', deleted.Select(a=>a.Id).ToArray());
                    _log.Debug($"Deleted physically {deleted.Count} hosts with id: {ids}");   
                }
            }
            catch (Exception e)
            {
                // The error is logged and the loop continues with the next round after the usual
                // delay.
                _log.Error($"Unhandled exception in notification HostCleanupService{Environment.NewLine}{e}");
            }
            await Task.Delay(30000).ConfigureAwait(false); // routine
        }
    }

    public void Dispose()
    {
        _cancellationTokenSource.Cancel();
        _cancellationTokenSource.Dispose();
    }
}
