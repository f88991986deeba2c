using System;
using System.Threading;

namespace Zennorio.Bluetooth
{
    /// <summary>
    /// A periodic timer whose ticks never overlap. Stop and Restart may be called from any thread,
    /// also from inside a tick, and never wait for a running tick.
    /// </summary>
    public sealed class ThreadSafeTimer : IDisposable
    {
        private readonly Action onTick;
        private readonly Timer timer;
        private readonly object changeLock = new object();

        /// <summary>
        /// Default period 1 s until Interval is set.
        /// </summary>
        private long _intervalTicks = TimeSpan.FromSeconds(1).Ticks;
        private int _isRunning;
        private int _isTicking;
        private int _isDisposed;

        private ThreadSafeTimer(Action onTick)
        {
            this.onTick = onTick ?? throw new ArgumentNullException(nameof(onTick));
            timer = new Timer(OnTimer, null, Timeout.Infinite, Timeout.Infinite);
        }

        public static ThreadSafeTimer CreateStopped(Action onTick) => new ThreadSafeTimer(onTick);

        /// <summary>The period. A new value takes effect at the next <see cref="Restart"/>.</summary>
        public TimeSpan Interval
        {
            get => TimeSpan.FromTicks(Interlocked.Read(ref _intervalTicks));
            set
            {
                // Zero or negative periods are rejected.
                if (value <= TimeSpan.Zero)
                    throw new ArgumentOutOfRangeException(nameof(value));

                Interlocked.Exchange(ref _intervalTicks, value.Ticks);
            }
        }

        public bool IsRunning => BtUtils.Get(ref _isRunning);

        /// <summary>
        /// Starts the timer: the first tick comes one <see cref="Interval"/> later.
        /// </summary>
        /// <param name="immediately">
        /// True: a running timer starts its period again from now.
        /// False: a running timer keeps its current schedule.
        /// </param>
        public void Restart(bool immediately)
        {
            lock (changeLock)
            {
                if (BtUtils.Get(ref _isDisposed))
                    return;

                if (IsRunning && !immediately)
                    return;

                BtUtils.Set(ref _isRunning, true);
                // Due time equals the period, so the first tick comes one interval after this
                // call.
                timer.Change(Interval, Interval);
            }
        }

        public void Stop()
        {
            lock (changeLock)
            {
                // Cleared first, so a callback already queued returns at the IsRunning check.
                BtUtils.Set(ref _isRunning, false);
                if (!BtUtils.Get(ref _isDisposed))
                    timer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        private void OnTimer(object state)
        {
            // A callback may already be queued when Stop or Dispose runs, so both flags are
            // checked again here.
            if (!IsRunning || BtUtils.Get(ref _isDisposed))
                return;

            if (!BtUtils.TrySet(ref _isTicking, true, false))
                return; // the previous tick is still running

            try
            {
                onTick();
            }
            finally
            {
                // In finally, so a throwing tick still lets later ticks run.
                BtUtils.Set(ref _isTicking, false);
            }
        }

        public void Dispose()
        {
            lock (changeLock)
            {
                // Only the first call disposes.
                if (!BtUtils.TrySet(ref _isDisposed, true, false))
                    return;

                BtUtils.Set(ref _isRunning, false);
                // Inside the lock, so Restart and Stop never call Change on a disposed timer.
                timer.Dispose();
            }
        }
    }
}
