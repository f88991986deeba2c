using System;
using System.Threading;
using Zennorio.Bluetooth.Reflection;

namespace Zennorio.Bluetooth
{
    /// <summary>
    /// The library's global settings and its diagnostics.
    /// </summary>
    public static class BluetoothSettings
    {
        /// <summary>
        /// Stored as an int because Interlocked works on int but not on an enum; the property casts
        /// both ways.
        /// </summary>
        private static int _deviceWatcherLogOptions = (int)DeviceWatcherLogOptions.None;

        /// <summary>Which device watcher events are written to <see cref="DebugLog"/>.</summary>
        public static DeviceWatcherLogOptions DeviceWatcherLogOptions
        {
            // CompareExchange with 0 and 0 acts as an atomic read. It writes 0 only where 0
            // already is, so the value never changes.
            get => (DeviceWatcherLogOptions)Interlocked.CompareExchange(ref _deviceWatcherLogOptions, 0, 0);
            set => Interlocked.Exchange(ref _deviceWatcherLogOptions, (int)value);
        }

        public static event Action<string> DebugLog;

        /// <summary>This must not throw. It is used inside catch blocks.</summary>
        public static void RaiseDebugLog(string message)
        {
            try
            {
                // Handlers run on the caller's thread. A throwing handler is caught here, so a
                // caller inside a catch block carries on.
                DebugLog?.Invoke(message);
            }
            catch (Exception ex)
            {
                Utils.ZennorioUtils.RaiseSilentErrorLog("Failed to raise BluetoothSettings.DebugLog!", ex);
            }
        }

        /// <summary>Reports an error the library swallowed. This must not throw. It is used inside catch blocks.</summary>
        public static void RaiseUnhandledException(Exception exception)
        {
            // With a null exception the log gets a null message and a null exception.
            Utils.ZennorioUtils.RaiseSilentErrorLog(exception?.Message, exception);
        }
    }

    public class BluetoothException : Exception
    {
        public BluetoothException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
