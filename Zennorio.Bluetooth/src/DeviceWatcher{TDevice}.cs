/*
 * Discovers Bluetooth association endpoints through a WinRT DeviceWatcher, wraps each qualifying
 * DeviceInformation in a TDevice and reports it through events. Start sets the watching flag and
 * starts the WinRT watcher under BtApiSemaphore. The Added and Updated handlers sort entries into
 * validDevices (named and, for BLE, connectable or connected) or park them in unusedDevices until
 * an update qualifies them. EnumerationCompleted stops the watcher; Stopped then either restarts
 * it for a continuous search or clears IsWatching and raises SearchStop. Found devices must be
 * cleared before a new Start, and disposal stops the watcher and disposes every remaining wrapper.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Zennorio.Bluetooth.Reflection;
using WinRT_DeviceInformation = Windows.Devices.Enumeration.DeviceInformation;
using WinRT_DeviceInformationCollection = Windows.Devices.Enumeration.DeviceInformationCollection;
using WinRT_DeviceInformationKind = Windows.Devices.Enumeration.DeviceInformationKind;
using WinRT_DeviceInformationUpdate = Windows.Devices.Enumeration.DeviceInformationUpdate;
using WinRT_DeviceInformationPairing = Windows.Devices.Enumeration.DeviceInformationPairing;
using WinRT_DeviceWatcher = Windows.Devices.Enumeration.DeviceWatcher;
using WinRT_DeviceWatcherStatus = Windows.Devices.Enumeration.DeviceWatcherStatus;

namespace Zennorio.Bluetooth
{
    public class DeviceWatcher<TDevice> : DisposableBase where TDevice : BluetoothDeviceBase
    {
        /// <summary>
        /// OnStopped keeps restarts at least this far apart: a watcher that stops 0.3 s after
        /// starting waits another 0.7 s before it is started again.
        /// </summary>
        static readonly TimeSpan MinimumSearchDuration = TimeSpan.FromSeconds(1);

        /// <summary>
        /// A list guarded by locking the inner list, with lookups by id through a linear scan. Add
        /// does not check for duplicates, so callers test Contains first or remove the old entry
        /// before adding.
        /// </summary>
        class ThreadSafeDeviceList<T> where T : class
        {
            static readonly StringComparer IdComparer = BluetoothDeviceBase.IdEqualityComparer.Comparer;

            readonly Func<T, string> getId;
            readonly List<T> devices = new List<T>();

            internal ThreadSafeDeviceList(Func<T, string> getId)
            {
                if (getId == null) throw new ArgumentNullException(nameof(getId));
                this.getId = getId;
            }

            /// <summary>
            /// Callers must already hold the lock on devices. Returns the index of the first entry
            /// whose id matches under IdComparer, or -1 if none does.
            /// </summary>
            int IndexOf_Unsafe(string id)
            {
                for (int i = 0; i < devices.Count; ++i)
                {
                    string comparison = getId(devices[i]);
                    if (IdComparer.Equals(id, comparison))
                        return i;
                }
                return -1;
            }

            internal T FindFirst(string id)
            {
                lock (devices)
                {
                    int index = IndexOf_Unsafe(id);
                    return (index == -1) ? null : devices[index];
                }
            }

            internal bool Remove(string id)
            {
                lock (devices)
                {
                    int index = IndexOf_Unsafe(id);
                    if (index == -1) return false;

                    devices.RemoveAt(index);
                    return true;
                }
            }

            /// <summary>
            /// Matches by id, not by reference, so this removes the first entry that shares the
            /// device's id even if it is a different instance.
            /// </summary>
            internal bool Remove(T device)
            {
                return Remove(getId(device));
            }

            internal bool Contains(string id)
            {
                lock (devices)
                {
                    return IndexOf_Unsafe(id) != -1;
                }
            }

            internal void Add(T device)
            {
                lock (devices)
                {
                    devices.Add(device);
                }
            }

            /// <summary>
            /// Copying and emptying happen under one lock, so an item added concurrently either
            /// lands in the snapshot or stays in the list; it is never lost between the two steps.
            /// </summary>
            internal void Clear(out T[] items)
            {
                lock (devices)
                {
                    items = devices.ToArray();
                    devices.Clear();
                }
            }

            internal T[] ToArray()
            {
                lock (devices)
                {
                    return devices.ToArray();
                }
            }
        }

        readonly WinRT_DeviceWatcher watcher;
        readonly Func<WinRT_DeviceInformation, TDevice> wrapDeviceInfo;
        /// <summary>
        /// The getters use ?. so a null entry yields a null id rather than throwing during a scan.
        /// </summary>
        readonly ThreadSafeDeviceList<TDevice> validDevices = new ThreadSafeDeviceList<TDevice>(device => device?.DeviceInfoId);
        readonly ThreadSafeDeviceList<WinRT_DeviceInformation> unusedDevices = new ThreadSafeDeviceList<WinRT_DeviceInformation>(device => device?.Id);

        /// <summary>
        /// The watcher is created and its handlers attached inside BtApiSemaphore, so every event
        /// is wired before the watcher can be started. The watcher kind is fixed to
        /// AssociationEndpoint; isBLE only changes which devices Add accepts.
        /// </summary>
        internal DeviceWatcher(string aqsFilter, string[] additionalProperties, Func<WinRT_DeviceInformation, TDevice> wrap, bool isBLE)
        {
            wrapDeviceInfo = wrap ?? throw new ArgumentNullException(nameof(wrap));
            watcher = BtApiSemaphore.Execute(() =>
            {
                var deviceWatcher = WinRT_DeviceInformation.CreateWatcher(aqsFilter, additionalProperties,
                    WinRT_DeviceInformationKind.AssociationEndpoint);
                RestartOnStop = true;
                IsWatching = false;

                deviceWatcher.Added += OnAdded;
                deviceWatcher.Updated += OnUpdated;
                deviceWatcher.Removed += OnRemoved;
                deviceWatcher.EnumerationCompleted += OnEnumerationCompleted;
                deviceWatcher.Stopped += OnStopped;

                return deviceWatcher;
            });
            IsBLE = isBLE;
        }

        bool IsBLE { get; }

        /// <summary>
        /// A one-shot query with the same filter and endpoint kind as the watcher, also serialized
        /// through BtApiSemaphore.
        /// </summary>
        internal static async Task<WinRT_DeviceInformationCollection> FindAllAsync(string aqsFilter, string[] additionalProperties)
        {
            return await BtApiSemaphore.ExecuteAsync(async () => await WinRT_DeviceInformation.FindAllAsync(aqsFilter,
                additionalProperties, WinRT_DeviceInformationKind.AssociationEndpoint).AsTask());
        }

        /// <summary>
        /// Flags are stored as int and passed by ref to the BtUtils helpers, which read and set
        /// them as booleans.
        /// </summary>
        int _restartOnStop;
        public bool RestartOnStop
        {
            get => BtUtils.Get(ref _restartOnStop);
            set => BtUtils.Set(ref _restartOnStop, value);
        }

        int _isWatching;
        public bool IsWatching
        {
            get => BtUtils.Get(ref _isWatching);
            private set => BtUtils.Set(ref _isWatching, value);
        }

        /// <summary>
        /// Ticks are kept in a long so that Interlocked.Read and Exchange give atomic 64-bit access
        /// from the event threads. The getter always yields a UTC DateTime.
        /// </summary>
        long _lastStartTimeTicks;
        DateTime LastStartTime
        {
            get { return new DateTime(System.Threading.Interlocked.Read(ref _lastStartTimeTicks), DateTimeKind.Utc); }
            set
            {
                // Unspecified is rejected because ToUniversalTime would have to guess the zone.
                // Local values are converted to UTC before storing.
                if (value.Kind == DateTimeKind.Unspecified)
                    throw new ArgumentException("DateTimeKind.Unspecified is unsupported!");

                System.Threading.Interlocked.Exchange(ref _lastStartTimeTicks, value.ToUniversalTime().Ticks);
            }
        }

        /// <summary>
        /// Logs only when every bit of requiredOption is enabled in the settings flags.
        /// </summary>
        void DebugLog(DeviceWatcherLogOptions requiredOption, string msg)
        {
            DeviceWatcherLogOptions allowedOptions = BluetoothSettings.DeviceWatcherLogOptions;

            if ((allowedOptions & requiredOption) == requiredOption)
                BluetoothSettings.RaiseDebugLog(msg);
        }

        /// <summary>
        /// Returns false without doing anything if the flag could not be moved from not-watching to
        /// watching, for example while a search is already running.
        /// </summary>
        public bool Start(bool continuousSearch)
        {
            ThrowIfDisposed();
            if (!BtUtils.TrySet(ref _isWatching, true, false)) return false; // this class handles its own state

            if (GetDevicesFound().Length > 0)
            {
                // The flag is reset before throwing so that a later Start can succeed once the
                // devices have been cleared.
                IsWatching = false;
                throw new InvalidOperationException("Clear (and optionally dispose of) previous devices before starting a new search!");
            }

            SearchStart?.Invoke();

            // Set before the watcher starts, so OnStopped reads the intended value on the first
            // stop.
            RestartOnStop = continuousSearch;

            BtApiSemaphore.Execute(() =>
            {
                DebugLog(DeviceWatcherLogOptions.Start, "watcher.Start()");
                LastStartTime = DateTime.UtcNow;
                watcher.Start();
            });
            return true;
        }

        /// <summary>
        /// Clears IsWatching immediately, so later Added, Updated and Removed events are ignored.
        /// Clearing RestartOnStop makes OnStopped raise SearchStop instead of restarting.
        /// </summary>
        public bool Stop()
        {
            ThrowIfDisposed();
            if (!BtUtils.TrySet(ref _isWatching, false, true)) return false;

            RestartOnStop = false;

            if (CanStop)
                BtApiSemaphore.Execute(() =>
                {
                    DebugLog(DeviceWatcherLogOptions.Stop, "watcher.Stop()");

                    try
                    {
                        // The status can change between the CanStop check and this call. The
                        // filter swallows the exception only when the watcher has meanwhile moved
                        // to Stopping or Stopped.
                        watcher.Stop(); // may be dispossed
                    }
                    catch (InvalidOperationException) when (!CanStop)
                    {
                        // okay
                    }
                });
            return true;
        }

        bool CanStop
        {
            get
            {
                WinRT_DeviceWatcherStatus status = watcher.Status;
                return status != WinRT_DeviceWatcherStatus.Stopping &&
                       status != WinRT_DeviceWatcherStatus.Stopped;
            }
        }

        /// <summary>
        /// Comparing with == true treats a missing or null property as false. A BLE device with a
        /// name that is neither connectable nor connected is parked in unusedDevices; a non-BLE
        /// device only needs a name.
        /// </summary>
        void Add(WinRT_DeviceInformation devInfo)
        {
            if (devInfo is null)
            {
                return;
            }

            bool isActive =
                (bool?)BluetoothDeviceBase.TryGetDeviceProperty(devInfo, "System.Devices.Aep.Bluetooth.Le.IsConnectable") == true ||
                (bool?)BluetoothDeviceBase.TryGetDeviceProperty(devInfo, "System.Devices.Aep.IsConnected") == true;

            DebugLog(DeviceWatcherLogOptions.Added, $"watcher.Added {devInfo.Id} {devInfo.Name} {(isActive ? "connectable" : "unreachable")}");

            // sometimes devices are discovered without a name at first and only get a name upon update
            if (!string.IsNullOrEmpty(devInfo.Name) && (!IsBLE || isActive))
            {
                if (!validDevices.Contains(devInfo.Id))
                {
                    // A wrapper is created only for an id not yet in validDevices, so repeated
                    // Added events for one id raise DeviceAdded once.
                    TDevice device = wrapDeviceInfo(devInfo);
                    validDevices.Add(device);
                    try
                    {
                        // A subscriber exception is reported through RaiseUnhandledException and
                        // does not propagate, so the device stays in the list.
                        DeviceAdded?.Invoke(device);
                    }
                    catch (Exception ex)
                    {
                        BluetoothSettings.RaiseUnhandledException(new BluetoothException("Failed to raise DeviceAdded event!", ex));
                    }
                }
            }
            else
            {
                // will take no effect if not inside the list
                unusedDevices.Remove(devInfo);
                // Removing first keeps at most one parked entry per id and replaces it with the
                // newer DeviceInformation.
                unusedDevices.Add(devInfo);
            }
        }

        void OnAdded(WinRT_DeviceWatcher sender, WinRT_DeviceInformation devInfo)
        {
            try
            {
                if (!IsWatching) return; // user probably requested to stop the search

                Add(devInfo);
            }
            catch (Exception ex)
            {
                BluetoothSettings.RaiseUnhandledException(new BluetoothException("Failed to handle WinRT_DeviceWatcher.Added", ex));
            }
        }

        /// <summary>
        /// A known device receives the update directly. A parked one is taken out, updated and run
        /// through Add again, which either promotes it to a valid device or parks it again if it
        /// still lacks a name or connectivity.
        /// </summary>
        void OnUpdated(WinRT_DeviceWatcher sender, WinRT_DeviceInformationUpdate update)
        {
            try
            {
                if (!IsWatching) return; // user probably requested to stop the search

                // Maybe it was an already discovered device:
                TDevice device = validDevices.FindFirst(update.Id);
                if (device != null)
                {
                    device.UpdateDeviceInfo(update);
                }
                else
                // Maybe it is a device that didn't have a name yet:
                {
                    WinRT_DeviceInformation newDevInfo = unusedDevices.FindFirst(update.Id);
                    if (newDevInfo != null)
                    {
                        unusedDevices.Remove(newDevInfo);
                        newDevInfo.Update(update);
                        Add(newDevInfo);
                    }
                    // else, we probably don't care about this update.
                }
            }
            catch (Exception ex)
            {
                BluetoothSettings.RaiseUnhandledException(new BluetoothException("Failed to handle WinRT_DeviceWatcher.Updated", ex));
            }
        }

        /// <summary>
        /// The wrapper is dropped from the list, DeviceRemoved is raised, and the wrapper is
        /// disposed only after handlers have run. Any parked entry with the same id is discarded as
        /// well.
        /// </summary>
        void OnRemoved(WinRT_DeviceWatcher sender, WinRT_DeviceInformationUpdate update)
        {
            try
            {
                if (!IsWatching) return; // user probably requested to stop the search

                DebugLog(DeviceWatcherLogOptions.Removed, "watcher.Removed " + update.Id);

                TDevice device = validDevices.FindFirst(update.Id);
                if (device != null)
                {
                    validDevices.Remove(device);
                    try
                    {
                        DeviceRemoved?.Invoke(device);
                    }
                    catch (Exception ex)
                    {
                        BluetoothSettings.RaiseUnhandledException(new BluetoothException("Failed to raise DeviceRemoved!", ex));
                    }

                    device.Dispose();
                }

                unusedDevices.Remove(update.Id);
            }
            catch (Exception ex)
            {
                BluetoothSettings.RaiseUnhandledException(new BluetoothException("Failed to handle WinRT_DeviceWatcher.Removed", ex));
            }
        }

        /// <summary>
        /// Stopping after the first enumeration is what drives the cycle: Stopped fires next and
        /// OnStopped decides whether to restart.
        /// </summary>
        void OnEnumerationCompleted(WinRT_DeviceWatcher sender, object args)
        {
            try
            {
                if (IsDisposed) return;

                DebugLog(DeviceWatcherLogOptions.EnumerationCompleted, "watcher.EnumerationCompleted");

                // The watcher may already be stopping, for example after a user Stop, in which
                // case it is not stopped a second time.
                if (CanStop)
                {
                    BtApiSemaphore.Execute(() =>
                    {
                        DebugLog(DeviceWatcherLogOptions.Stop, "watcher.Stop()");
                        watcher.Stop();
                    });
                }
            }
            catch (Exception ex)
            {
                BluetoothSettings.RaiseUnhandledException(new BluetoothException("Failed to handle WinRT_DeviceWatcher.EnumerationCompleted", ex));
            }
        }

        /// <summary>
        /// As an async void handler, any exception escaping here could not be observed by a caller,
        /// so the outer catch routes everything to RaiseUnhandledException.
        /// </summary>
        async void OnStopped(WinRT_DeviceWatcher sender, object args)
        {
            try
            {
                if (IsDisposed) return;

                DebugLog(DeviceWatcherLogOptions.Stopped, "watcher.Stopped");

                // restart instead of stop/dispose
                if (RestartOnStop)
                {
                    TimeSpan elapsedSinceRestart = DateTime.UtcNow - LastStartTime;
                    if (elapsedSinceRestart < MinimumSearchDuration)
                    {
                        TimeSpan timeRemaining = MinimumSearchDuration - elapsedSinceRestart;
                        await Task.Delay(timeRemaining);
                    }
                }

                // Checked again after the delay: if Stop was called during a 0.7 s wait,
                // RestartOnStop is now false and the search ends instead of restarting.
                if (RestartOnStop)
                {
                    try
                    {
                        SearchRestart?.Invoke();
                    }
                    catch (Exception ex)
                    {
                        BluetoothSettings.RaiseUnhandledException(new BluetoothException("Failed to raise SearchRestart!", ex));
                    }

                    BtApiSemaphore.Execute(() =>
                    {
                        DebugLog(DeviceWatcherLogOptions.Start, "watcher.Start()");
                        LastStartTime = DateTime.UtcNow;
                        watcher.Start();
                    });
                }
                else
                {
                    // The flag is cleared before SearchStop is raised, so handlers see IsWatching
                    // as false and may call Start again.
                    IsWatching = false;
                    try
                    {
                        SearchStop?.Invoke();
                    }
                    catch (Exception ex)
                    {
                        BluetoothSettings.RaiseUnhandledException(new BluetoothException("Failed to raise SearchStop!", ex));
                    }
                }
            }
            catch (Exception ex)
            {
                BluetoothSettings.RaiseUnhandledException(new BluetoothException("Failed to handle WinRT_DeviceWatcher.Stopped", ex));
            }
        }

        public event Action SearchStart, SearchRestart, SearchStop;
        public event Action<TDevice> DeviceAdded, DeviceRemoved;

        void ClearEventHandlers()
        {
            SearchStart = null;
            SearchRestart = null;
            SearchStop = null;
            DeviceAdded = null;
            DeviceRemoved = null;
        }

        /// <summary>
        /// Handlers are cleared first so no events reach subscribers during teardown. An
        /// InvalidOperationException from Stop is expected when the watcher was never started
        /// (Created) or has already stopped; any other failure is reported.
        /// </summary>
        protected override void OnDispose()
        {
            ClearEventHandlers();

            try
            {
                BtApiSemaphore.Execute(() =>
                {
                    watcher.Stop();
                });
            }
            catch (Exception ex)
            {
                WinRT_DeviceWatcherStatus status = watcher.Status;

                bool isExpectedException =
                    ex is InvalidOperationException &&
                    (status == WinRT_DeviceWatcherStatus.Stopped ||
                     status == WinRT_DeviceWatcherStatus.Created);

                // if an exception occurred & we failed to stop; let the developer know...
                if (!isExpectedException)
                {
                    BluetoothSettings.RaiseUnhandledException(
                        new BluetoothException($"Failed to stop underlying watcher during disposal! (status: {status})",
                                               ex));
                }
            }

            // After this, all found wrappers are disposed and parked entries dropped, since
            // nothing outside holds them through this watcher any more.
            IsWatching = false;

            validDevices.Clear(out var deviceList);
            foreach (TDevice device in deviceList) device.Dispose();

            unusedDevices.Clear(out _);
        }

        /// <summary>
        /// Returns a snapshot copy; later additions or removals do not change the returned array.
        /// </summary>
        public TDevice[] GetDevicesFound()
        {
            ThrowIfDisposed();

            return validDevices.ToArray();
        }

        /// <summary>
        /// Hands the caller ownership of the wrappers without disposing them. Parked
        /// DeviceInformation entries are discarded, which allows the next Start.
        /// </summary>
        public void ClearDevices(out TDevice[] devices)
        {
            ThrowIfDisposed();

            validDevices.Clear(out devices);
            unusedDevices.Clear(out _);
        }

        /// <summary>
        /// Comparison is by reference, so passing null disposes every device. ThrowIfDisposed is
        /// enforced through ClearDevices.
        /// </summary>
        public void DisposeAllDevicesExcept(TDevice doNotDispose)
        {
            ClearDevices(out TDevice[] devices);

            foreach (TDevice device in devices)
                if (device != doNotDispose)
                    device.Dispose();
        }
    }
}
