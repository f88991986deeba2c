/*
 * Shares one continuous BLE search among listeners. The first AddListener creates the search and
 * starts the radio check timer; the last RemoveListener stops the timer and releases the search.
 * Each listener has a set of addresses already reported to it, so the snapshots that
 * OnContentChanged walks on every search change turn into one OnDeviceAdded per address until a
 * matching OnDeviceRemoved. The sync lock guards the listener map, the address sets, the search
 * and the radio state, while every listener callback runs outside it, so listeners can add or
 * remove themselves from inside a callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zennorio.Bluetooth.Reflection;

namespace Zennorio.Bluetooth
{
    public interface IBleSearchResultItem
    {
        string BluetoothAddress { get; }

        string LastNameSeen { get; }
    }

    public interface IBleScannerListener
    {
        bool IsRelevantDevice(IBleSearchResultItem device);

        void OnDeviceAdded(IBleSearchResultItem device);

        void OnDeviceRemoved(IBleSearchResultItem device);

        void OnBluetoothRadioChanged(bool hasRadio);
    }

    /// <summary>
    /// The one BLE search of the process, shared by its listeners: it runs while at least one listener is added.
    /// Each listener is told once about each relevant device found (and about its removal), and about radio changes.
    /// Listeners may add or remove themselves from inside these callbacks.
    /// </summary>
    public sealed class BleScannerSingleton
    {
        private static readonly TimeSpan RadioCheckInterval = TimeSpan.FromSeconds(1);

        private readonly object sync = new object();
        /// <summary>
        /// Per listener, the addresses already reported as added, compared case-insensitively.
        /// </summary>
        private readonly Dictionary<IBleScannerListener, HashSet<string>> listeners = new Dictionary<IBleScannerListener, HashSet<string>>();
        private readonly ThreadSafeTimer radioCheckTimer;
        private BluetoothSearchResults<BleDevice> search;
        /// <summary>
        /// Null until the first radio check of a search, so that check only records the state and
        /// does not notify.
        /// </summary>
        private bool? hadRadio;

        private BleScannerSingleton()
        {
            radioCheckTimer = ThreadSafeTimer.CreateStopped(OnRadioCheck);
            radioCheckTimer.Interval = RadioCheckInterval;
        }

        public static BleScannerSingleton Instance { get; } = new BleScannerSingleton();

        public void AddListener(IBleScannerListener listener)
        {
            if (listener == null)
                throw new ArgumentNullException(nameof(listener));

            // The search is created under the lock but started outside it, so the lock is not held
            // during the WinRT call.
            BluetoothSearchResults<BleDevice> newSearch = null;
            lock (sync)
            {
                if (listeners.ContainsKey(listener))
                    return;

                listeners.Add(listener, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                if (search == null)
                {
                    newSearch = search = BluetoothSearchResults.CreateForBLE();
                    hadRadio = null;
                    search.ContentChanged += OnContentChanged;
                }
            }

            if (newSearch != null)
            {
                // Restarting the timer immediately gives the first radio check one interval after
                // the search starts.
                newSearch.StartSearch(continuousSearch: true);
                radioCheckTimer.Restart(immediately: true);
            }
            else
            {
                // The new listener's set is empty, so it gets every visible relevant device found
                // so far; other listeners get no repeats because their sets already hold those
                // addresses.
                OnContentChanged(); // tell the new listener about the devices found so far
            }
        }

        public void RemoveListener(IBleScannerListener listener)
        {
            BluetoothSearchResults<BleDevice> finishedSearch = null;
            lock (sync)
            {
                // A null listener, an unknown one or one that still leaves others added changes
                // nothing; only removing the last listener ends the search.
                if (listener == null || !listeners.Remove(listener) || listeners.Count > 0)
                    return;

                finishedSearch = search;
                search = null;
                radioCheckTimer.Stop();
            }

            // The release runs outside the lock; OnContentChanged copes with a search released
            // while it runs.
            finishedSearch?.ReleaseSearchAndDeviceResources(null);
        }

        private bool IsAdded(IBleScannerListener listener)
        {
            lock (sync)
                return listeners.ContainsKey(listener);
        }

        private void OnContentChanged()
        {
            BluetoothSearchResults<BleDevice> currentSearch;
            KeyValuePair<IBleScannerListener, HashSet<string>>[] targets;
            lock (sync)
            {
                currentSearch = search;
                targets = listeners.ToArray();
            }

            BluetoothSearchResults<BleDevice>.Item[] items;
            try
            {
                // Both the released check and the ObjectDisposedException catch cover a
                // RemoveListener that releases the search between the copy above and the snapshot.
                if (currentSearch == null || currentSearch.HasReleasedResources)
                    return;
                items = currentSearch.GetSnapshot();
            }
            catch (ObjectDisposedException)
            {
                return; // the search was released meanwhile
            }

            foreach (var target in targets)
            {
                foreach (var item in items)
                {
                    // Checked per item, so a listener removed during a callback, even by itself,
                    // gets no further calls.
                    if (!IsAdded(target.Key))
                        break;

                    try
                    {
                        NotifyListener(target.Key, target.Value, item);
                    }
                    catch (Exception ex)
                    {
                        // A failing listener is reported and the loop goes on, so other listeners
                        // and devices are still served.
                        BluetoothSettings.RaiseUnhandledException(new BluetoothException("A BLE scanner listener failed!", ex));
                    }
                }
            }
        }

        private void NotifyListener(IBleScannerListener listener, HashSet<string> reportedAddresses, BluetoothSearchResults<BleDevice>.Item item)
        {
            string address = item.BluetoothAddress;
            if (string.IsNullOrEmpty(address))
                return;

            bool wasReported;
            // The set is read under the lock but IsRelevantDevice runs outside it.
            lock (sync)
                wasReported = reportedAddresses.Contains(address);

            if (item.IsVisible && !wasReported && listener.IsRelevantDevice(item))
            {
                bool added;
                // Two OnContentChanged runs can both see the address as unreported; only the one
                // whose Add returns true calls OnDeviceAdded, and Remove below guards
                // OnDeviceRemoved the same way.
                lock (sync)
                    added = reportedAddresses.Add(address);
                if (added)
                    listener.OnDeviceAdded(item);
            }
            else if (!item.IsVisible && wasReported)
            {
                bool removed;
                lock (sync)
                    removed = reportedAddresses.Remove(address);
                if (removed)
                    listener.OnDeviceRemoved(item);
            }
        }

        private void OnRadioCheck()
        {
            bool hasRadio;
            try
            {
                // Any exception from the radio query counts as no radio.
                hasRadio = BluetoothRadio.HasDefaultRadio();
            }
            catch
            {
                hasRadio = false;
            }

            IBleScannerListener[] targets;
            lock (sync)
            {
                // Only a change against a recorded value notifies: null to true is silent, true to
                // false calls every listener once with false.
                bool changed = hadRadio.HasValue && hadRadio.Value != hasRadio;
                hadRadio = hasRadio;
                targets = changed ? listeners.Keys.ToArray() : new IBleScannerListener[0];
            }

            foreach (var listener in targets)
            {
                try
                {
                    listener.OnBluetoothRadioChanged(hasRadio);
                }
                catch (Exception ex)
                {
                    BluetoothSettings.RaiseUnhandledException(new BluetoothException("A BLE scanner listener failed!", ex));
                }
            }
        }
    }
}
