/*
 * Raises an async Tick event from a one-shot timer that is re-armed only after all handlers
 * finish, so ticks never overlap. It starts disabled until ChangeTimeout sets an interval.
 * Intervals beyond the timer's limit are split: ConfigureNextTick stores a target date and arms
 * the largest chunk, and callbacks before that date re-arm for the remainder instead of raising
 * Tick.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using log4net;

namespace Vallalin.Common.Threading;

public class SequentialTimer : IDisposable
{
    /// <summary>
    /// Largest due time Timer.Change accepts, one less than uint.MaxValue milliseconds, about 49.7
    /// days.
    /// </summary>
    private const long MAX_SUPPORTED_TIMEOUT_IN_MS = (long)uint.MaxValue - 1L;
    private readonly Timer _timer;
    private ObjectHolder<TimeSpan> _timeout;
    private ObjectHolder<DateTime> _dateFromWhichExecutionIsAllowed;
    private ObjectHolder<TimeSpan> _requestedTimeout;
    private readonly ILog _log = LogManager.GetLogger(typeof(SequentialTimer));

    public SequentialTimer()
    {
        _timeout = new ObjectHolder<TimeSpan>(Timeout.InfiniteTimeSpan);
        _requestedTimeout = _timeout;
        // An infinite period makes the timer one-shot; every firing must be re-armed by
        // ConfigureNextTick.
        _timer = new Timer(OnTimerCallback, null, _timeout.Obj, Timeout.InfiniteTimeSpan);
        _dateFromWhichExecutionIsAllowed = new ObjectHolder<DateTime>(DateTime.MinValue);
        LogErrors = true;
    }

    public event Func<SequentialTimer, Task>? Tick;

    public bool LogErrors { get; set; }

    public void ChangeTimeout(TimeSpan timeout)
    {
        Interlocked.Exchange(ref _requestedTimeout, new ObjectHolder<TimeSpan>(timeout));
        // UpdateTimeouts also clears any pending target date, so a long wait in progress is
        // dropped.
        UpdateTimeouts(timeout);

        ConfigureNextTick();
    }

    private async void OnTimerCallback(object? state)
    {
        try
        {
            var now = DateTime.Now;
            if (now >= _dateFromWhichExecutionIsAllowed.Obj)
            {
                // Restores the full requested interval after a shortened last chunk.
                UpdateTimeouts(_requestedTimeout.Obj);
                await AsyncEventRaiser.SafeRaiseSequentiallyAsync(Tick, this).ConfigureAwait(false);
            }
            else
            {
                var totalMillisecondsToNextExecutionTime = (_dateFromWhichExecutionIsAllowed.Obj - now).TotalMilliseconds;
                // A remainder still too large leaves the max chunk and target date in place for
                // another round. Example: 60 days sets the date 60 days ahead and arms 49.7 days;
                // the next callback arms the remaining 10.3 days, and the one after raises Tick.
                if (totalMillisecondsToNextExecutionTime < MAX_SUPPORTED_TIMEOUT_IN_MS)
                {
                    UpdateTimeouts(TimeSpan.FromMilliseconds(totalMillisecondsToNextExecutionTime));
                }
            }
        }
        catch (Exception e)
        {
            if (LogErrors)
            {
                _log.Error(e);
            }
        }
        finally
        {
            // Re-arms even after errors, using whatever _timeout the steps above left.
            ConfigureNextTick();
        }
    }

    [DebuggerNonUserCode]
    private void ConfigureNextTick()
    {
        try
        {
            // After Dispose, Change throws ObjectDisposedException, which is ignored so callbacks
            // stop quietly.
            _timer.Change(_timeout.Obj, Timeout.InfiniteTimeSpan);
        }
        catch (ObjectDisposedException)
        {
        }
        catch (ArgumentOutOfRangeException exception)
        {
            // Negative values other than infinite (-1 ms) are invalid; they are only logged, and
            // the timer keeps its previous schedule.
            if (_timeout.Obj.TotalMilliseconds.CompareTo(-1.0) < 0)
            {
                if (LogErrors)
                {
                    _log.Error(exception);
                }
            }
            else
            {
                var nextExecutionAllowedDate = DateTime.Now + _timeout.Obj;
                var timeout = new ObjectHolder<TimeSpan>(TimeSpan.FromMilliseconds(MAX_SUPPORTED_TIMEOUT_IN_MS));
                Interlocked.Exchange(ref _timeout, timeout);
                Interlocked.Exchange(ref _dateFromWhichExecutionIsAllowed, new ObjectHolder<DateTime>(nextExecutionAllowedDate));
                ConfigureNextTick();
            }
        }
    }

    private void UpdateTimeouts(TimeSpan timeout)
    {
        var timeoutObj = new ObjectHolder<TimeSpan>(timeout);
        Interlocked.Exchange(ref _timeout, timeoutObj);

        var dateFromWhichExecutionIsAllowed = new ObjectHolder<DateTime>(DateTime.MinValue);
        Interlocked.Exchange(ref _dateFromWhichExecutionIsAllowed, dateFromWhichExecutionIsAllowed);
    }

    public void Dispose()
    {
        _timer.Dispose();
    }
}
