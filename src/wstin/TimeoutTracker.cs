/*
 * Tracks idle and data-transfer timeouts with one timer, which is re-armed for a single firing
 * after each firing or state change. While a transfer is active, the remaining time is measured
 * from the last data activity against the data timeout. Otherwise it is measured from the later
 * activity on either channel against the idle timeout. On expiry, the matching flag is set, that
 * channel's activity time is reset and the callback is invoked. After more than 10 errors, or once
 * the tracker is disposed, the timer is no longer re-armed.
 */
using System;
using System.Threading;

namespace wstin
{
    /// <summary>
    /// Provides timeout tracking for the control channel and data transfers.
    /// </summary>
    class TimeoutTracker : IChannelOwner, IDisposable
    {
        private readonly Timer _timer;
        private readonly DateTime _startTime;
        private readonly long _startTicks;

        private readonly AtomicFlag _disposed;
        private readonly AtomicFlag _transferActive;

        private readonly long _idleTimeout;
        private readonly long _dataTimeout;

        private readonly Action<ChannelKind> _timeoutCallback;
        private readonly Action<string, Exception> _errorCallback;

        private long _lastControlActivity;
        private long _lastDataActivity;
        private bool _idleTimedOut;
        private bool _dataTimedOut;
        private int _errorCount;

        public bool IsIdleTimedOut => _idleTimedOut;

        public bool IsDataTimedOut => _dataTimedOut;

        public TimeoutTracker(Action<ChannelKind> timeoutCallback, long idleTimeout, long dataTimeout, Action<string, Exception> errorCallback)
        {
            // The timer is created disarmed. It first fires after Start or StartTransfer calls
            // Reschedule.
            _timer = new Timer(OnTimer, null, Timeout.Infinite, Timeout.Infinite);
            _startTime = DateTime.UtcNow;
            // Activity is stored as ticks from Environment.TickCount64. LastActivity converts them
            // back to wall-clock time relative to this start pair. For example, a last activity
            // 5000 after _startTicks gives _startTime plus 5 seconds.
            _startTicks = Environment.TickCount64;

            _idleTimeout = idleTimeout;
            _dataTimeout = dataTimeout;

            _timeoutCallback = timeoutCallback;
            _errorCallback = errorCallback;

            _disposed = new AtomicFlag();
            _transferActive = new AtomicFlag();
        }

        public DateTime LastActivity
        {
            get
            {
                var lastActivity = Math.Max(_lastControlActivity, _lastDataActivity);
                return _startTime.AddMilliseconds(lastActivity - _startTicks);
            }
        }

        public void Start()
        {
            // Both timestamps are set to now, so the first idle period is counted from Start.
            _lastControlActivity = _lastDataActivity = Environment.TickCount64;
            Reschedule();
        }

        public void StartTransfer()
        {
            _lastDataActivity = Environment.TickCount64;
            _transferActive.TrySet();
            _dataTimedOut = false;

            Reschedule();
        }

        public void EndTransfer()
        {
            _transferActive.Clear();
            _dataTimedOut = false;

            Reschedule();
        }

        public void ClearIdleTimeout()
        {
            _idleTimedOut = false;
        }

        /// <summary>
        /// Returns milliseconds until the active timeout expires, or long.MaxValue when that
        /// timeout is zero or negative. For example, with an idle timeout of 60000 and the last
        /// activity 45000 ago, it returns 15000.
        /// </summary>
        private long GetRemainingTime()
        {
            if (_transferActive.IsSet)
            {
                var elapsed = Environment.TickCount64 - _lastDataActivity;

                if (_dataTimeout > 0)
                {
                    return _dataTimeout - elapsed;
                }

                return long.MaxValue;
            }
            else
            {
                // The later of the two activity times is used, so data-channel activity also
                // delays the idle timeout.
                var elapsed = Environment.TickCount64 - Math.Max(_lastControlActivity, _lastDataActivity);

                if (_idleTimeout > 0)
                {
                    return _idleTimeout - elapsed;
                }

                return long.MaxValue;
            }
        }

        private void OnTimer(object state)
        {
            long remaining = 0;

            try
            {
                remaining = GetRemainingTime();

                if (remaining <= 0)
                {
                    if (_transferActive.IsSet)
                    {
                        _dataTimedOut = true;
                        // Resetting the activity time means the next expiry comes a full period
                        // later, not every 100 ms. For example, with a data timeout of 30000 and
                        // no further activity, the callback repeats about every 30000.
                        OnActivity(ChannelKind.Data);
                        _timeoutCallback(ChannelKind.Data);
                    }
                    else
                    {
                        _idleTimedOut = true;
                        OnActivity(ChannelKind.Control);
                        _timeoutCallback(ChannelKind.Control);
                    }

                    // The time is recomputed after the callback, so the next firing uses the state
                    // as it is now.
                    remaining = GetRemainingTime();
                }
            }
            catch (ObjectDisposedException)
            {
                // The timer fired after being disposed.
            }
            catch (Exception error)
            {
                _errorCount++;
                _errorCallback("An error occurred in timer callback: {0}", error);
            }
            finally
            {
                // The timer is re-armed even after an error. If remaining stays 0, the next check
                // comes after the 100 ms minimum, until the error count exceeds 10.
                ScheduleTimer(remaining);
            }
        }

        public void OnActivity(ChannelKind channel)
        {
            if (channel == ChannelKind.Data)
            {
                _lastDataActivity = Environment.TickCount64;
            }
            else
            {
                _lastControlActivity = Environment.TickCount64;
            }
        }

        private void Reschedule()
        {
            // Once disposed or after more than 10 errors, the tracker stops scheduling, and
            // timeouts are no longer reported.
            if (_disposed.IsSet || _errorCount > 10)
            {
                return;
            }

            long remaining = 0;

            try
            {
                remaining = GetRemainingTime();
            }
            catch (Exception error)
            {
                _errorCount++;
                _errorCallback("An error occurred while computing timeout: {0}", error);
            }
            finally
            {
                ScheduleTimer(remaining);
            }
        }

        private void ScheduleTimer(long remaining)
        {
            if (_disposed.IsSet || _errorCount > 10)
            {
                return;
            }

            try
            {
                // Remaining times below 100 are raised to 100. For example, -500, which is already
                // overdue, fires after 100 ms.
                if (remaining == long.MaxValue)
                {
                    // No timeout. Timer is unnecessary.

                    _timer.Change(Timeout.Infinite, Timeout.Infinite);
                }
                else if (remaining < 100)
                {
                    // Frequent checks in case of changing external situations.

                    _timer.Change(100, Timeout.Infinite);
                }
                else
                {
                    // The timer fires once after the remaining time. OnTimer then decides whether
                    // a timeout occurred and schedules the next check.
                    _timer.Change(remaining, Timeout.Infinite);
                }
            }
            catch (ObjectDisposedException)
            {
                // The timer has already been disposed.
            }
            catch (Exception error)
            {
                _errorCount++;
                _errorCallback("Cannot reschedule timer due to: {0}", error);
            }
        }

        public void Dispose()
        {
            // Only the first call disposes the timer, as reported by the flag's TrySet result.
            if (!_disposed.TrySet())
            {
                return;
            }

            // A Timer callback may still run after this. OnTimer catches ObjectDisposedException,
            // and ScheduleTimer returns early once the flag is set.
            _timer.Dispose();
        }
    }
}
