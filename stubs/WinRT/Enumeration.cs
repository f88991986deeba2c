// Stand-in for WinRT's Windows.Devices.Enumeration (Windows only): the devices of StandInBluetooth,
// found by FindAllAsync and reported by a DeviceWatcher. Only the members Zennorio.Bluetooth calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Devices.Enumeration
{
    public enum DeviceInformationKind
    {
        AssociationEndpoint = 5,
    }

    public enum DeviceWatcherStatus
    {
        Created,
        Started,
        EnumerationCompleted,
        Stopping,
        Stopped,
    }

    public class DeviceInformationPairing
    {
        private DeviceInformationPairing()
        {
        }
    }

    public class DeviceInformation
    {
        private readonly Dictionary<string, object> properties;

        internal DeviceInformation(string id, string name, Dictionary<string, object> properties)
        {
            Id = id;
            Name = name;
            this.properties = properties;
        }

        public string Id { get; }

        public string Name { get; }

        public IReadOnlyDictionary<string, object> Properties => properties;

        public void Update(DeviceInformationUpdate updateInfo)
        {
            foreach (var property in updateInfo.Properties)
            {
                properties[property.Key] = property.Value;
            }
        }

        /// <summary>
        /// The kind argument is ignored here, and the filter is applied only through Enumerate.
        /// Windows honors both.
        /// </summary>
        public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind)
        {
            return new DeviceWatcher(aqsFilter, additionalProperties.ToArray());
        }

        public static IAsyncOperation<DeviceInformationCollection> FindAllAsync(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind)
        {
            var requested = additionalProperties.ToArray();
            return new AsyncOperation<DeviceInformationCollection>(
                Task.Run(() => new DeviceInformationCollection(Enumerate(aqsFilter, requested))));
        }

        /// <summary>
        /// This checks only whether the filter names the Classic protocol, so conditions such as
        /// IsPaired have no effect in this stub. Windows evaluates the whole AQS filter.
        /// </summary>
        internal static List<DeviceInformation> Enumerate(string aqsFilter, string[] requestedProperties)
        {
            // The Classic filters name the Classic protocol; the BLE filter names only the BLE protocol.
            bool ble = aqsFilter.IndexOf(StandInBluetooth.ClassicProtocolId, StringComparison.OrdinalIgnoreCase) < 0;
            return StandInBluetooth.Devices(ble).Select(device => From(device.address, device.name, ble, requestedProperties)).ToList();
        }

        internal static DeviceInformation From(ulong address, string name, bool ble, IEnumerable<string> requestedProperties)
        {
            string addressString = StandInBluetooth.FormatAddress(address);
            // IsConnected, IsPresent and SignalStrength are fixed values here, not the live state
            // that Windows reports.
            var all = new Dictionary<string, object>
            {
                { "System.Devices.Aep.DeviceAddress", addressString },
                { "System.Devices.Aep.IsConnected", false },
                { "System.Devices.Aep.IsPresent", true },
                { "System.Devices.Aep.SignalStrength", -60 },
                { "System.Devices.Aep.Bluetooth.Le.IsConnectable", ble },
            };
            var properties = requestedProperties
                .Where(all.ContainsKey)
                .ToDictionary(key => key, key => all[key]);
            string kind = ble ? "BluetoothLE" : "Bluetooth";
            return new DeviceInformation($"{kind}#{kind}00:00:00:00:00:00-{addressString}", name, properties);
        }
    }

    public class DeviceInformationUpdate
    {
        internal DeviceInformationUpdate(string id)
        {
            Id = id;
        }

        public string Id { get; }

        /// <summary>
        /// Properties is always empty in this stub, so DeviceInformation.Update changes nothing.
        /// Windows updates carry the changed properties.
        /// </summary>
        public IReadOnlyDictionary<string, object> Properties { get; } = new Dictionary<string, object>();
    }

    public class DeviceInformationCollection : IReadOnlyList<DeviceInformation>
    {
        private readonly List<DeviceInformation> items;

        internal DeviceInformationCollection(List<DeviceInformation> items)
        {
            this.items = items;
        }

        public DeviceInformation this[int index] => items[index];

        public int Count => items.Count;

        public IEnumerator<DeviceInformation> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class DeviceWatcher
    {
        private readonly string aqsFilter;
        private readonly string[] requestedProperties;
        private HashSet<string> reportedIds = new HashSet<string>();
        private int status = (int)DeviceWatcherStatus.Created;

        internal DeviceWatcher(string aqsFilter, string[] requestedProperties)
        {
            this.aqsFilter = aqsFilter;
            this.requestedProperties = requestedProperties;
        }

        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;
        public event TypedEventHandler<DeviceWatcher, object> EnumerationCompleted;
        public event TypedEventHandler<DeviceWatcher, object> Stopped;

        public DeviceWatcherStatus Status => (DeviceWatcherStatus)Volatile.Read(ref status);

        /// <summary>Reports every device (and the removal of those gone since the last start), then EnumerationCompleted.</summary>
        public void Start()
        {
            // A Windows watcher keeps raising Added, Updated and Removed after
            // EnumerationCompleted. This one reports only once per Start and never raises Updated.
            var current = Status;
            if (current != DeviceWatcherStatus.Created && current != DeviceWatcherStatus.Stopped)
            {
                throw new InvalidOperationException($"A watcher cannot be started in state {current}.");
            }

            Volatile.Write(ref status, (int)DeviceWatcherStatus.Started);
            Task.Run(() =>
            {
                var devices = DeviceInformation.Enumerate(aqsFilter, requestedProperties);
                var ids = new HashSet<string>(devices.Select(device => device.Id));
                foreach (var goneId in reportedIds.Where(id => !ids.Contains(id)))
                {
                    Removed?.Invoke(this, new DeviceInformationUpdate(goneId));
                }

                reportedIds = ids;
                foreach (var device in devices.TakeWhile(_ => Status == DeviceWatcherStatus.Started))
                {
                    Added?.Invoke(this, device);
                }

                if (Interlocked.CompareExchange(ref status, (int)DeviceWatcherStatus.EnumerationCompleted, (int)DeviceWatcherStatus.Started) == (int)DeviceWatcherStatus.Started)
                {
                    EnumerationCompleted?.Invoke(this, null);
                }
            });
        }

        public void Stop()
        {
            var current = Status;
            if (current != DeviceWatcherStatus.Started && current != DeviceWatcherStatus.EnumerationCompleted)
            {
                throw new InvalidOperationException($"A watcher cannot be stopped in state {current}.");
            }

            Volatile.Write(ref status, (int)DeviceWatcherStatus.Stopping);
            Task.Run(() =>
            {
                Volatile.Write(ref status, (int)DeviceWatcherStatus.Stopped);
                Stopped?.Invoke(this, null);
            });
        }
    }
}
