/*
 * Two static services share one pattern: Start creates the search or timer only when none exists,
 * Stop releases it and clears the field, and a background callback reads the field under the lock
 * before reporting. The BLE search turns each change of its result set into an array of DeviceInfo
 * entries for the visible devices and hands it to BleDevicesAvailable. The radio check polls once
 * per second and calls HasRadioChanged only when the answer differs from the last one. Both
 * callbacks are invoked after any lock is released.
 */
using System;
using System.Linq;
using System.Threading;
using Zennorio.Bluetooth;
using Zennorio.Bluetooth.Reflection;
using Zennorio.Log;

namespace SerialCommunication
{
    /// <summary>
    /// A continuous search for BLE devices; the visible devices are handed to <see cref="BleDevicesAvailable"/> on each change.
    /// </summary>
    public static class BleDeviceSearch
    {
        /// <summary>
        /// Guards search: every read and write of that field happens inside this lock.
        /// </summary>
        private static readonly object sync = new object();
        /// <summary>
        /// Null while stopped; a non-null value is the one running search.
        /// </summary>
        private static IBluetoothSearchResult search;

        public static bool IsSearching
        {
            get
            {
                lock (sync)
                    return search != null;
            }
        }

        public static Action<DeviceInfo[]> BleDevicesAvailable { get; set; }

        public static void Start()
        {
            lock (sync)
            {
                // A second Start while searching keeps the existing search and does not subscribe
                // the handler twice.
                if (search != null)
                    return;

                search = BluetoothSearchResults.CreateForBLE();
                // Subscribing before the search starts means changes raised right after starting
                // also reach the handler.
                search.ContentChanged += OnContentChanged;
                search.StartSearch(continuousSearch: true);
            }
        }

        public static void Stop()
        {
            lock (sync)
            {
                // The field is cleared after the release, so a change event still arriving
                // afterwards finds null and returns.
                search?.ReleaseSearchAndDeviceResources(null);
                search = null;
            }
        }

        private static void OnContentChanged()
        {
            try
            {
                IBluetoothSearchResult current;
                // Copied under the lock so the snapshot is taken without holding sync; a search
                // released meanwhile is caught by HasReleasedResources.
                lock (sync)
                    current = search;
                if (current == null || current.HasReleasedResources)
                    return;

                // An empty array is still passed on when nothing is visible; a null or empty
                // address makes the DeviceInfo constructor throw, and the whole update is then
                // dropped with a warning.
                var devices = current.GetSnapshot()
                    .Where(item => item.IsVisible)
                    .Select(item => new DeviceInfo(true, item.BluetoothAddress, item.LastNameSeen))
                    .ToArray();
                BleDevicesAvailable?.Invoke(devices);
            }
            catch (Exception ex)
            {
                FLog.Warn("[BLE] Failed to hand on the BLE search results!", ex);
            }
        }
    }

    /// <summary>
    /// Checks for a Bluetooth radio every second and tells <see cref="HasRadioChanged"/> when that changes (and at the first check).
    /// </summary>
    public static class BluetoothRadioCheck
    {
        private static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);
        private static readonly object sync = new object();
        private static Timer timer;
        /// <summary>
        /// -1 means not checked yet, 1 radio present, 0 none; a check only stores 0 or 1, so the
        /// first check after Start always differs and reports.
        /// </summary>
        private static int lastHasRadio = -1;

        public static Action<bool> HasRadioChanged { get; set; }

        public static void Start()
        {
            lock (sync)
            {
                if (timer != null)
                    return;

                // Reset so the first tick after a restart reports the state even if it equals the
                // one seen before Stop.
                Interlocked.Exchange(ref lastHasRadio, -1);
                // A due time of zero runs the first check at once, then every Interval.
                timer = new Timer(Check, null, TimeSpan.Zero, Interval);
            }
        }

        public static void Stop()
        {
            lock (sync)
            {
                // Disposing stops further ticks; a tick already running can still finish and
                // invoke HasRadioChanged.
                timer?.Dispose();
                timer = null;
            }
        }

        private static void Check(object state)
        {
            bool hasRadio;
            try
            {
                hasRadio = BluetoothRadio.HasDefaultRadio();
            }
            catch
            {
                // Any failure of the query counts as no radio.
                hasRadio = false;
            }

            // Exchange stores the new state and returns the old one in one step, so overlapping
            // ticks cannot both report one change. Example: stored -1, radio found: stores 1, gets
            // -1, reports true; next tick stores 1, gets 1, stays silent.
            if (Interlocked.Exchange(ref lastHasRadio, hasRadio ? 1 : 0) != (hasRadio ? 1 : 0))
                HasRadioChanged?.Invoke(hasRadio);
        }
    }
}
