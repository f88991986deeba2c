using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

using Zennorio.Bluetooth.Reflection;


namespace Zennorio.Bluetooth
{
    public static class BluetoothSearchResults
    {
        public static BluetoothSearchResults<BleDevice> CreateForBLE()
        {
            // No locking required here since the function doesn't need to access any shared state.

            var deviceWatcher = DeviceWatcher.CreateBleWatcher();
            return new BluetoothSearchResults<BleDevice>(deviceWatcher);
        }
    }


    /// <summary>
    /// The devices found, kept across searches: a device that disappears stays as an invisible
    /// item. ContentChanged is debounced by contentChangedTimer.
    /// </summary>
    public class BluetoothSearchResults<TDevice> : IBluetoothSearchResult
        where TDevice : BluetoothDeviceBase
    {
        public BluetoothSearchResults(DeviceWatcher<TDevice> deviceWatcher)
        {
            // No locking required overall since this is always called right after class instantiation.

            watcher = deviceWatcher ?? throw (new ArgumentNullException(nameof(deviceWatcher)));
            contentChangedTimer = ThreadSafeTimer.CreateStopped(OnContentChangedTimerTick);
            // Changes are collected and ContentChanged is raised at most once per 500 ms tick.
            contentChangedTimer.Interval = TimeSpan.FromMilliseconds(500);
        }


        #region ** Releaseable resources

        /// <summary>
        /// Comparing 0 with 0 reads the flag atomically without changing it.
        /// </summary>
        public bool HasReleasedResources => (Interlocked.CompareExchange(ref _hasReleasedResources, 0, 0) != 0);


        private void ThrowIfResourcesReleased()
        {
            if (HasReleasedResources)
            {
                throw (new ObjectDisposedException(null));
            }
        }


        public void ReleaseSearchAndDeviceResources(Item exceptDevice)
        {
            // Exchange lets only the first call release; later or concurrent calls return at once.
            var hasBeenReleased = (Interlocked.Exchange(ref _hasReleasedResources, 1) != 0);
            if (hasBeenReleased)
            {
                return;
            }

            // The search is stopped and unsubscribed before the watcher's devices are disposed, so
            // no watcher event reaches an item whose device is gone.
            StopSearch_Core();

            // This item's device is not disposed, so the caller can keep using it after the
            // release.
            var exceptDeviceObject = (exceptDevice is null) ? null : exceptDevice.Device;
            ReleaseDeviceWatcher(exceptDeviceObject);
            // The timer is disposed before the handlers are dropped, so no further tick raises
            // ContentChanged.
            contentChangedTimer.Dispose();
            ContentChanged = null;
        }


        void IBluetoothSearchResult.ReleaseSearchAndDeviceResources(IBluetoothSearchResultItem exceptDevice)
        {
            // Null passes through; an item of another result type throws InvalidCastException.
            ReleaseSearchAndDeviceResources((Item) exceptDevice);
        }

        #endregion


        #region ** Synchronized access to the found devices list

        /// <summary>
        /// Throws ObjectDisposedException after release. The array is a copy; later changes to the
        /// list do not show in it.
        /// </summary>
        public Item[] GetSnapshot()
        {
            // This function doesn't need to be locked since it only accesses other already locked functions.

            ThrowIfResourcesReleased();
            return GetSnapshot_Core();
        }


        private Item[] GetSnapshot_Core()
        {
            lock (listAccessLock)
            {
                return list.ToArray();
            }
        }


        IBluetoothSearchResultItem[] IBluetoothSearchResult.GetSnapshot()
        {
            return GetSnapshot();
        }


        public bool TryGet(int index, out Item item)
        {
            // No (other) locking required here because this function doesn't need to know about
            // previous and next items in the list to do its work. It just takes out the item
            // that is located at the specified index and while this is done, the list should be locked
            // using the (lower level) "listAccessLock" object.

            ThrowIfResourcesReleased();
            lock (listAccessLock)
            {
                // An index out of range, negative included, gives false instead of throwing.
                if (index < 0 || (list.Count <= index))
                {
                    item = null;
                    return false;
                }

                item = list[index];
                return true;
            }
        }


        bool IBluetoothSearchResult.TryGet(int index, out IBluetoothSearchResultItem item)
        {
            var result = TryGet(index, out var found);
            item = found;
            return result;
        }


        private int IndexOf_Unlocked(TDevice device)
        {
            // No locking required since this is a synchronous function that is only called after
            // another synchronous function has taken the lock (and before the lock is released).

            for (var i = 0; i < list.Count; ++i)
            {
                // Items are matched by numeric address, so case and formatting of the address text
                // do not matter; devices whose address is unknown all parse to 0 and match each
                // other.
                if (list[i].Device.BluetoothAddressUInt64 == device.BluetoothAddressUInt64)
                {
                    return i;
                }
            }
            return -1;
        }


        private Item FindItem_Unlocked(TDevice device)
        {
            // No locking here because this function is synchronous and it is just called
            // after another synchronous function has taken the lock (and before releasing it).

            var index = IndexOf_Unlocked(device);
            if (index != -1)
            {
                return list[index];
            }
            return null;
        }


        private void AddOrUpdate(TDevice device)
        {
            Item addedNewItem;
            lock (listAccessLock)
            {
                // A device found again reuses its item; the item keeps the device object it was
                // created with.
                addedNewItem = FindItem_Unlocked(device);
                if (addedNewItem is null)
                {
                    addedNewItem = new Item(this, device);
                    list.Add(addedNewItem);
                }
            }

            // IsVisible has its own lock, so it is set outside listAccessLock.
            addedNewItem.IsVisible = true;
            SetHasContentChanged(true);
        }


        private void MarkAsRemoved(TDevice device)
        {
            Item itemToBeRemoved;
            lock (listAccessLock)
            {
                itemToBeRemoved = FindItem_Unlocked(device);
                if (itemToBeRemoved is null)
                {
                    return;
                }
            }

            // We don't remove found items until a "new search" is started,
            // so the end-user can see and re-use the latest scan results.
            itemToBeRemoved.IsVisible = false;
            SetHasContentChanged(true);
        }


        #endregion


        #region ** Search routine

        private void RegisterDeviceWatcherEvents(bool @add)
        {
            // Only locked functions are used here that do their work within one transaction.
            if (@add)
            {
                RegisterDeviceWatcherEvents(false); // a search started again while running subscribes once
                watcher.DeviceAdded += Watcher_DeviceAdded;
                watcher.DeviceRemoved += Watcher_DeviceRemoved;
                watcher.SearchStop += Watcher_SearchStop;
            }
            else
            {
                watcher.DeviceAdded -= Watcher_DeviceAdded;
                watcher.DeviceRemoved -= Watcher_DeviceRemoved;
                watcher.SearchStop -= Watcher_SearchStop;
            }
        }


        private void ReleaseDeviceWatcher(TDevice exceptDevice)
        {
            // Only locked functions are used here that do their work within one transaction.
            watcher.Stop();
            // Every device the watcher made, except exceptDevice, is disposed.
            watcher.DisposeAllDevicesExcept(exceptDevice);
            watcher.Dispose();
        }


        private void Watcher_DeviceAdded(TDevice device)
        {
            // Watcher events arriving after release are ignored.
            if (HasReleasedResources)
            {
                return;
            }


            // Only locked functions are used here that do their work within one transaction.
            AddOrUpdate(device);
        }


        private void Watcher_DeviceRemoved(TDevice device)
        {
            if (HasReleasedResources)
            {
                return;
            }


            // Only locked functions are used here that do their work within one transaction.
            MarkAsRemoved(device);
        }


        private void Watcher_SearchStop()
        {
            if (HasReleasedResources)
            {
                return;
            }


            // Only locked functions are used here that do their work within one transaction.
            StopSearch_Core();
        }


        public void StartSearch(bool continuousSearch)
        {
            // No (other) locking required here since lower level functions handle synchronization.

            ThrowIfResourcesReleased();


            // Cleared so the first tick raises ContentChanged only for changes made during this
            // search.
            SetHasContentChanged(false);

            // Initialize all items that are already in the list.
            var all = GetSnapshot();
            foreach (var item in all)
            {
                // Items kept from an earlier search are subscribed again, so their name and RSSI
                // changes count once more.
                item.OnSearchStart();
            }


            // Handlers are registered before the watcher starts, so no device found early is
            // missed.
            RegisterDeviceWatcherEvents(true);
            watcher.Start(continuousSearch);

            contentChangedTimer.Restart(immediately: true);
        }


        public void StopSearch()
        {
            // No (other) locking required here since lower level functions handle synchronization.

            ThrowIfResourcesReleased();
            StopSearch_Core();
        }


        private void StopSearch_Core()
        {
            // Only locked functions are used here.

            if (watcher.IsWatching)
            {
                watcher.Stop();
            }
            RegisterDeviceWatcherEvents(false);
            // The timer is stopped before the flag is cleared below, so changes pending at stop
            // are dropped without raising ContentChanged.
            contentChangedTimer.Stop();


            var snapshotList = GetSnapshot_Core();
            foreach (var item in snapshotList)
            {
                item.OnSearchStop();
            }


            SetHasContentChanged(false);
        }


        public event Action SearchStopped
        {
            // Handlers are added to the watcher directly, so they stay subscribed across searches,
            // unlike Watcher_SearchStop.
            add => watcher.SearchStop += value;
            remove => watcher.SearchStop -= value;
        }


        // Returns the previous value.
        private bool SetHasContentChanged(bool newValue)
        {
            // 1 means changed; an int is used because Interlocked.Exchange has no bool overload.
            return (Interlocked.Exchange(ref _hasContentChanged, newValue ? 1 : 0) != 0);
        }


        private int _hasContentChanged;

        #endregion


        #region ** SearchResult content change event (in timer)

        // Note: ContentChanged is implemented here as a "debounce", so the subscriber can avoid
        // ---   a high rate of updates when a lot of search results are being processed.
        // (Exactly what is needed to e.g. update a list view or combo box on the Application Form.)
        public event Action ContentChanged;


        private void RaiseContentChanged()
        {
            try
            {
                ContentChanged?.Invoke();
            }
            catch (Exception e)
            {
                BluetoothSettings.RaiseUnhandledException(e);
            }
        }


        public TimeSpan ContentChangedInterval
        {
            get => contentChangedTimer.Interval;
            set
            {
                contentChangedTimer.Interval = value;
                // Changing the interval while running restarts the timer with an immediate tick,
                // so pending changes are not held for a whole old interval.
                if (contentChangedTimer.IsRunning)
                {
                    contentChangedTimer.Restart(immediately: true);
                }
            }
        }


        private void OnContentChangedTimerTick()
        {
            // Workaround for a small possibility of things happening while we're cleaning up.
            if (HasReleasedResources)
            {
                return;
            }

            // Reading and clearing in one step means a change made right after is not lost; it
            // raises on the next tick.
            var wasContentChanged = SetHasContentChanged(false);
            if (wasContentChanged)
            {
                RaiseContentChanged();
            }
        }
        #endregion


        private int _hasReleasedResources;


        private readonly DeviceWatcher<TDevice> watcher;
        private readonly ThreadSafeTimer contentChangedTimer;

        private readonly List<Item> list = new List<Item>();
        private readonly object listAccessLock = new object();


        // Inner class for the search result items.
        public class Item : IBluetoothSearchResultItem, IBleSearchResultItem
        {
            internal Item(BluetoothSearchResults<TDevice> owner, TDevice device)
            {
                // No locking required here because this is only called from the
                // owner's (other) already locked functions.

                parent = owner ?? throw (new ArgumentNullException(nameof(owner)));
                Device = device ?? throw (new ArgumentNullException(nameof(device)));
                // The last non-empty name is kept, so a device later found without a name still
                // shows its earlier one.
                LastNameSeen = Device.Name;
                IsVisible = true;
                OnSearchStart();
            }


            public TDevice Device { get; }
            object IBluetoothSearchResultItem.Device => Device;


            public string BluetoothAddress => Device.BluetoothAddressString;


            public string LastNameSeen
            {
                get
                {
                    lock (syncLock)
                    {
                        return lastNameSeen;
                    }
                }

                private set
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        return;
                    }

                    lock (syncLock)
                    {
                        if (string.Equals(lastNameSeen, value, StringComparison.Ordinal))
                        {
                            return;
                        }
                        lastNameSeen = value;
                    }
                    // Marked outside the item lock; the flag is atomic on its own.
                    parent.SetHasContentChanged(true);
                }
            }


            public int? RSSI
            {
                get
                {

                    // No locking required here because this is a read-only function that
                    // doesn't need to be thread safe.

                    return Device.RSSI;
                }
            }


            public bool IsVisible
            {
                get
                {
                    lock (syncLock)
                    {
                        return _isVisible;
                    }
                }

                internal set
                {
                    lock (syncLock)
                    {
                        _isVisible = value;
                    }
                }
            }


            internal void OnSearchStart()
            {
                Device.PropertyChanged -= Device_PropertyChanged; // once, also when a search starts again
                Device.PropertyChanged += Device_PropertyChanged; // LBYL
            }


            internal void OnSearchStop()
            {
                Device.PropertyChanged -= Device_PropertyChanged; // LBYL
            }


            private void Device_PropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                // Only locked functions are used here that do atomic operations.
                if (string.Equals(e.PropertyName, nameof(Device.Name), StringComparison.Ordinal))
                {
                    LastNameSeen = Device.Name;
                }
                else if ((string.Equals(e.PropertyName, nameof(Device.RSSI), StringComparison.Ordinal))
                    || (string.Equals(e.PropertyName, nameof(Device.BluetoothAddressString), StringComparison.Ordinal)))
                {
                    // RSSI and address changes always mark content as changed; name changes do so
                    // only through LastNameSeen, when the name is new and not empty.
                    parent.SetHasContentChanged(true);
                }
            }


            private readonly BluetoothSearchResults<TDevice> parent;

            private string lastNameSeen;
            private bool _isVisible;

            private readonly object syncLock = new object();
        }
    }
}
