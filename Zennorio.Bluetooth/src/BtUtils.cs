using System;
using System.Threading;
using System.Threading.Tasks;

namespace Zennorio.Bluetooth
{
    /// <summary>
    /// Atomic field access; <c>int</c> fields are used as booleans (non-zero: true).
    /// </summary>
    public static class BtUtils
    {
        public static bool Get(ref int location)
        {
            // Atomic read: it writes 0 only where 0 already is, so the stored value never changes.
            return Interlocked.CompareExchange(ref location, 0, 0) != 0;
        }

        public static void Set(ref int location, bool value)
        {
            Interlocked.Exchange(ref location, value ? 1 : 0);
        }

        /// <summary>Sets <paramref name="value"/> only if the current value equals <paramref name="comparand"/>.</summary>
        /// <returns>True if the value was set.</returns>
        public static bool TrySet(ref int location, bool value, bool comparand)
        {
            int expected = comparand ? 1 : 0;
            // Only 0 and 1 match the comparands, so any other non-zero value makes TrySet fail.
            // Example: TrySet(ref f, true, false) with f = 0 sets f to 1 and returns true. With f
            // = 1 it returns false and leaves f as it is.
            return Interlocked.CompareExchange(ref location, value ? 1 : 0, expected) == expected;
        }

        public static T Get<T>(ref T location) where T : class
        {
            // Swaps null for null only when the field is already null, so this is an atomic read
            // of the reference.
            return Interlocked.CompareExchange(ref location, null, null);
        }

        /// <returns>The previous value.</returns>
        public static T Set<T>(ref T location, T value) where T : class
        {
            return Interlocked.Exchange(ref location, value);
        }

        /// <returns>True if the field was null (and now holds <paramref name="value"/>).</returns>
        public static bool TrySetIfNull<T>(ref T location, T value) where T : class
        {
            // Only the first of several concurrent callers stores its value; the others get false
            // and the field keeps the first value.
            return Interlocked.CompareExchange(ref location, value, null) == null;
        }
    }

    /// <summary>
    /// Serializes the calls into the WinRT Bluetooth API. Re-entrant, because WinRT callbacks may call it again.
    /// </summary>
    public static class BtApiSemaphore
    {
        private static readonly object apiLock = new object();

        public static T Execute<T>(Func<T> func)
        {
            // A monitor lock lets the thread that holds it enter again, so a nested Execute from a
            // callback on the same thread does not deadlock.
            lock (apiLock)
            {
                return func();
            }
        }

        public static void Execute(Action action)
        {
            lock (apiLock)
            {
                action();
            }
        }

        /// <summary>Starts the asynchronous call inside the lock; its completion is awaited outside of it.</summary>
        public static Task<T> ExecuteAsync<T>(Func<Task<T>> func)
        {
            lock (apiLock)
            {
                // The lock covers func only up to its first await. The returned task completes
                // later, after the lock has been released.
                return func();
            }
        }
    }
}
